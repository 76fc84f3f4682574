/*
 * Saves one enemy spawner: object id, position, float4 rotation, next spawn time and count spawned
 * so far.
 */
using System;
using Unity.Mathematics;

namespace Utility
{
    [Serializable]
    public struct EnemySpawnerSaveData
    {
        public int objectId;
        public float2 position;
        public float4 rotation;
        public float nextSpawnTime;
        public int spawnedCount;
    }
}
