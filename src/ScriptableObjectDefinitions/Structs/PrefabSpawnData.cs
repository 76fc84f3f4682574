/*
 * Holds a prefab identifier with its position, rotation and two tile flags; nothing here keeps the
 * two flags exclusive.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine.Serialization;

namespace ScriptableObjectDefinitions.Structs
{
    [Serializable]
    public struct PrefabSpawnData
    {
        public float3 position;
        public quaternion rotation;
        public int prefab;
        public bool isGroundTile;
        public bool isWaterTile;
    }   
}
