/*
 * Maps an integer damage range to an array of prefab identifiers; copies of the struct share that
 * array.
 */
using System;
using Attributes;
using Unity.Mathematics;

namespace ScriptableObjectDefinitions.Structs
{
    [Serializable]
    public struct PickableSpawnsPerDamageRange
    {
        public int2 damageRange;
        [UniqueIdentifierReference(false)]
        public int[] prefabs;
    }
}
