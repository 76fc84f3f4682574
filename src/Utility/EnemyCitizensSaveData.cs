/*
 * Saves one enemy citizen: reference id, position, float4 rotation, object id, spawn group, a fear
 * target as an int and current health.
 */
using System;
using Unity.Mathematics;

namespace Utility
{
    [Serializable]
    public struct EnemyCitizensSaveData
    {
        public int referenceId;
        public float3 position;
        public float4 rotation;

        public int objectId;
        
        public int spawnGroup;
        public int fearTarget;
        public float currentHealth;
    }
}
