/*
 * Wraps one integer object identifier tagged with UniqueIdentifierReference(false).
 */
using System;
using Attributes;
using UnityEngine;

namespace ScriptableObjectDefinitions.Structs
{
    [Serializable]
    public struct ObjectReference
    {
        [UniqueIdentifierReference(false)]
        public int objectId;
    }
}
