/*
 * Serializable data holding one identifier-reference id, objectId, for moving to the next level.
 */
using System;
using Attributes;

namespace Components.Structs
{
    [Serializable]
    public struct NextLevelBaseData
    {
        [UniqueIdentifierReference] public int objectId;
    }
}
