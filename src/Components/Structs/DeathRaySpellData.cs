/*
 * Serializable settings for a death-ray spell: cost and required obelisk level, duration and
 * damage delay, radius, damage per second, and a final explosion whose damage falls off by a
 * coefficient limited to 0.01–1. Four visual ids cover target, final target, flash and trace, and
 * an explosion factor is included.
 */
using System;
using Attributes;
using UnityEngine;

namespace Components.Structs
{
    [Serializable]
    public struct DeathRaySpellData
    {
        public int deathRayCost;
        public int deathRayObeliskLevel;
        public float deathRayTime;
        public float deathRayDamageDelay;
        public float deathRayRadius;
        public float deathRayDamagePerSecond;
        public float deathRayExplosionDamage;
        /// <summary>
        /// Range keeps the falloff coefficient between 0.01 and 1 in the inspector.
        /// </summary>
        [Range(.01f,1)]
        public float deathRayExplosionDamageAttenuationCoefficient;
        [UniqueIdentifierReference] public int deathRayTarget;
        [UniqueIdentifierReference] public int deathRayFinalTarget;
        [UniqueIdentifierReference] public int deathRayFlash;
        [UniqueIdentifierReference] public int deathRayTrace;
        public float deathRayExplosionFactor;
    }
}
