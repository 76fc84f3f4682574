/*
 * Serializable animal spawn entry: a radius band from minimum to maximum, a prefab id, and a
 * count.
 */
using System;
using Attributes;

namespace ScriptableObjectDefinitions.Structs {
    [Serializable]
    public struct AnimalSpawn {
        public float minSpawnRadius;
        public float maxSpawnRadius;
        [UniqueIdentifierReference]
        public int prefabId;
        public int count;
    }
}
