/*
 * State of a projectile stuck in a target: time left, drop velocity, the target entity and a
 * target rotation.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.RawComponents
{
    [Serializable]
    public struct ProjectileStuckData : IComponentData
    {
        public float TimeLeft;
        public float DropVelocity;
        public Entity Target;
        public quaternion TargetRotation;
    }
}
