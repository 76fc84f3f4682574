/*
 * Serializable pair of an identifier-reference id and an integer power.
 */
using System;
using Attributes;

namespace ScriptableObjectDefinitions
{
    [Serializable]
    public struct PowerIdTuple
    {
        [UniqueIdentifierReference] public int id;
        public int power;
    }
}
