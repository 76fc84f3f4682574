/*
 * Component data for an exploded object: float3 velocity and rotation, and a delay.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.RawComponents
{
    [Serializable]
    public struct Exploded : IComponentData
    {
        public float3 Velocity;
        public float3 Rotation;

        public float Delay;
    }
}
