/*
 * Serializable projectile settings used in several ways. A prefab id with trail and spread values
 * describes the shot itself. Three ProjectileShootData sets give flight values for shots on open
 * ground, on ground with an obstacle, and from a tower. Extra hit limits and obstacle handling
 * come next, then an explosive block with explosion and water-explosion prefab ids, a radius and a
 * falloff coefficient. The last fields cover the hit sound, fog-of-war reveal for the shooter and
 * a trail material index.
 */
using System;
using Attributes;
using Audio;
using Unity.Mathematics;
using UnityEngine;

namespace Components.Structs {
    [Serializable]
    public struct ProjectileData {
        [UniqueIdentifierReference] public int prefab;
        public float trailWidth;
        public float trailLength;
        /// <summary>
        /// Range limits spread to 0–10 in the inspector.
        /// </summary>
        [Range(0, 10)] public float spread;
        public float2 shootPointOffset;
        /// <summary>
        /// Each situation keeps its own speed and peak values, so tuning one does not change the
        /// other two.
        /// </summary>
        public ProjectileShootData onGround;
        public ProjectileShootData onGroundWithObstacle;
        public ProjectileShootData onTower;
        [Tooltip("If this field > 0 then this projectile will hit this amount of additional targets. Ignored for explosive")]
        public int additionalHitsLimit;
        public bool ignoreTargetsBehindObstacles;
        
        public bool explosive;
        [UniqueIdentifierReference]
        public int explosionPrefab;
        [UniqueIdentifierReference]
        public int waterExplosionPrefab;
        public float affectRadius;
        /// <summary>
        /// Hidden in the inspector, so this value is not edited by hand alongside affectRadius.
        /// </summary>
        [HideInInspector]
        public float affectRadiusSquared;
        [Range(.01f,1)]
        public float explosionAttenuationCoefficient;
        /// <summary>
        /// BetterEnum names the enum type for the attribute that draws this field.
        /// </summary>
        [BetterEnum(typeof(ProjectileHitSoundType))]
        public ProjectileHitSoundType hitSoundType;
        public bool revealShooterFogOfWar;
        [UniqueIdentifierReference]
        public int revealPrefab;
        public int trailMaterialIndex;
    }
}
