/*
 * Saves one boid animal: position, float4 rotation, object id, its Boid component and a delayed
 * destroy time.
 */
using System;
using Components;
using Unity.Mathematics;

namespace Utility
{
    [Serializable]
    public struct BoidAnimalsSaveData
    {
        public float3 position;
        public float4 rotation;
        public int objectId;
        public Boid boid;
        public float delayedDestroyTime;
    }
}
