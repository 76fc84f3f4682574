/*
 * Flight state of a projectile: source entity and object id, velocity, gravity, damage, spawn time
 * and position, weapon type, and an explosive arrows skill flag.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Utility.EnumsStorage;

namespace Components.RawComponents
{
    [Serializable]
    public struct ProjectileFlyData : IComponentData
    {
        public Entity sourceEntity;
        public float3 velocity;
        public float damage;
        public float gravity;
        public float spawnTime;
        public float3 spawnPosition;
        public WeaponType weaponType;
        public int sourceObjectId;
        public bool isExplosiveArrowsSkill;
    }
}
