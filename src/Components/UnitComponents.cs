/*
 * Holds a unit's attack cooldown state and its blob-backed base data. AttackCooldown uses -999 as
 * a sentinel in two fields. In fixedProjectileSpeed it marks a non-shooting cooldown, and in value
 * it marks a melee attack that has started.
 */
using System;
using Components.Structs;
using Unity.Entities;
using Unity.Mathematics;
using Utility;
using Utility.EnumsStorage;
using Utility.InterfacesStorage;

namespace Components
{

    [Serializable]
    public struct AttackCooldown : IComponentData
    {
        public float   value;
        public float3  fixedShootTargetPoint;
        public float   fixedProjectileSpeed;
        
        public static AttackCooldown NonShootCooldown(float cooldownTime, float2 attackPoint)
            => new AttackCooldown
               {
                   value = cooldownTime,
                   fixedShootTargetPoint = attackPoint.ToF3(),
                   fixedProjectileSpeed = -999f
               };
        
        /// <summary>
        /// NonShootCooldown sets the speed to exactly -999, so this property is false for every
        /// cooldown built that way.
        /// </summary>
        public bool IsValidShoot => fixedProjectileSpeed > -999f;
        
        /// <summary>
        /// Compares within 0.001 because value is a float; SetMeleeAttackStart puts exactly -999 in
        /// it.
        /// </summary>
        public bool IsMeleeAttackStarted => Math.Abs(value - (-999f)) < 0.001f;

        public void SetMeleeAttackStart() => value = -999f;

    }

    [Serializable]
    public struct UnitBase : IComponentData, IResearchAffectProvider<UnitBaseData>
    {
        public BlobAssetReference<UnitBaseData> value;

        public UnitBaseData GetData()
            => value.Value;
    }
}
