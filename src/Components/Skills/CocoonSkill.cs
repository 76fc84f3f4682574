/*
 * Settings for a cocoon skill in stages, casting, entering, exiting, explosion and a damaging ray,
 * with CocoonState naming the stages as single bits.
 */
using System;
using Attributes;
using UnityEngine;
using UnityEngine.Serialization;
using Utility.EnumsStorage;

namespace Components.Skills
{
    [Serializable]
    public struct CocoonSkill
    {
        public float castDuration;
        public float cooldown;
        public float castRangeMax;

        /// <summary>
        /// Space attributes only add inspector gaps between the setting groups; they change no
        /// data.
        /// </summary>
        [Space(10)] public float enterCocoonDelay;
        public AnimationType enterCocoonAnimationType;
        public float cocoonRadius;

        [Space(10)] public float exitCocoonDelay;
        public AnimationType exitCocoonAnimationType;

        [Space(10)] public float explosionDelay;
        public float explosionRadius;
        public float explosionDamage;
        /// <summary>
        /// Range only limits inspector input to 0.01 to 1; values set from code are not clamped.
        /// </summary>
        [Range(0.01f, 1.0f)] public float explosionAttenuationCoefficient;
        [UniqueIdentifierReference] public int explosionEffect;

        /// <summary>
        /// Min and max bound the ray search radius; damage per second is split between units and
        /// buildings, with a life steal multiplier.
        /// </summary>
        [Space(10)] public float raySearchRadiusMin;
        public float raySearchRadiusMax;
        public int rayTargetsCount;
        public float rayUnitDamagePerSecond;
        public float rayBuildingDamagePerSecond;
        public float rayLifeStealMultiplier;
        [UniqueIdentifierReference] public int cocoonRayAreaEffect;
    }

    /// <summary>
    /// Each state is a distinct bit with None as zero, so states can be combined and tested with
    /// bit masks.
    /// </summary>
    public enum CocoonState : byte
    {
        None = 0b00000,
        Started = 0b00001,
        Enter = 0b00010,
        Inside = 0b00100,
        Ended = 0b01000,
        Explosion = 0b10000
    }
}
