/*
 * Spell settings singleton: summon count, heal value, regeneration time, and death ray damage per
 * second and on explosion.
 */
using System;
using Unity.Entities;

namespace Components.SingletonComponents
{
    [Serializable]
    public struct SpellsSettingSingleton : IComponentData
    {
        public int summonCount;
        public float healValue;
        public float regenerationTime;
        public float deathRayDamagePerSecond;
        public float deathRayExplosionDamage;
    }
}
