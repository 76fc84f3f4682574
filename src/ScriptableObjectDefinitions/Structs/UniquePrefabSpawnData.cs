/*
 * Describes one unique prefab spawn as an Entity to spawn, a 2D position, a rotation, an
 * orientation and a spawn type.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine.Serialization;

namespace ScriptableObjectDefinitions.Structs
{
    /// <summary>
    /// The values are explicit, so stored integers keep their meaning if members are reordered.
    /// </summary>
    public enum UniquePrefabSpawnType
    {
        Default = 0,
        Building = 1,
        Decoration = 2,
        CellPlacement = 3,
    }

    [Serializable]
    public struct UniquePrefabSpawnData
    {
        public Entity objectToSpawn;
        public float2 spawnPosition;
        public quaternion spawnRotation;
        public Utility.EnumsStorage.OrientationType orientation;
        public UniquePrefabSpawnType type;
    }   
}
