/*
 * Authoring component that sets up a unit's skills in the editor and, on conversion, adds
 * SkillsData and per-skill unblock conditions to the entity. Convert returns at once when no
 * skills are listed; otherwise it adds SkillsData and, for Summon, Cocoon and MeteorCast when
 * marked as blocked, hands the matching unblock condition to TryAddUnblockCondition, which appends
 * health conditions to a buffer made on first use. OnValidate adjusts inspector values so each max
 * is at least its min and the cocoon delays fit inside the cast duration and cooldown.
 */
using System;
using Attributes;
using Unity.Entities;
using UnityEngine;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Components.Skills
{
    [DisallowMultipleComponent]
    public class SkillsProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [Tooltip("For units with multiple active skills this value is delay between the end (apply end) of one skill and start of the next skill")]
        [Min(0.0f)]
        public float castBetweenSkillsCooldown;
        
        /// <summary>
        /// Bit flags of all skills the unit has; when no bit is set Convert adds no components at
        /// all.
        /// </summary>
        public EnumsStorage.UnitSkillType allSkillsForUnit;
        public EnumsStorage.UnitSkillType enabledByDefault;
        public EnumsStorage.UnitSkillType blockedPerUnitSkills;

        public SplashSkill splash;
        public BerserkSkill berserk;
        public HealerSkill healer;
        public MassHealSkill massHeal;
        public ArrowProtectionSkill arrowProtection;
        public LastStandSkill lastStand;
        public RageSkill rage;
        public DodgeSkill dodge;
        public CriticalHitSkill criticalHit;
        public BranderExplodeSkill branderExplode;
        public SpearmanSkill spearman;
        public CavalrySkill cavalry;
        public SpeedsSkill speeds;
        public HorseDoseSkill horseDoseSkill;
        public HealthRegenSkill healthRegenSkill;
        public ExplosiveArrowsSkill explosiveArrowsSkill;
        
        public SummonSkill summonSkill;
        /// <summary>
        /// Used only when Summon is set in blockedPerUnitSkills.
        /// </summary>
        public UnblockConditionData summonSkillUnblockCondition;
        
        public EnemyResurrectionSkill enemyResurrectionSkill;
        public PlayerResurrectionSkill playerResurrectionSkill;
        
        public KamikazeSkill kamikazeSkill;
        
        public MeteorCastSkill meteorCastSkill;
        /// <summary>
        /// Used only when MeteorCast is set in blockedPerUnitSkills.
        /// </summary>
        public UnblockConditionData meteorCastSkillUnblockCondition;

        public CocoonSkill cocoonSkill;
        /// <summary>
        /// Used only when Cocoon is set in blockedPerUnitSkills.
        /// </summary>
        public UnblockConditionData cocoonSkillUnblockCondition;
        
        public MagicalShellSkill magicalShell;


        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            if (allSkillsForUnit == default)
                return; // Don't add any skills!
            
            // castBetweenSkillsCooldown becomes the base delay in SkillsData; the running delay
            // starts at zero.
            dstManager.AddComponentData(entity, new SkillsData(castBetweenSkillsCooldown, blockedPerUnitSkills));
            // Each blocked skill is checked on its own, so one entity can collect several
            // conditions, all appended to the same health buffer.
            if (blockedPerUnitSkills.HasFlag(EnumsStorage.UnitSkillType.Summon))
            {
                TryAddUnblockCondition(entity, dstManager, 
                    summonSkillUnblockCondition.type, EnumsStorage.UnitSkillType.Summon, summonSkillUnblockCondition.value);
            }
            if (blockedPerUnitSkills.HasFlag(EnumsStorage.UnitSkillType.Cocoon))
            {
                TryAddUnblockCondition(entity, dstManager, 
                    cocoonSkillUnblockCondition.type, EnumsStorage.UnitSkillType.Cocoon, cocoonSkillUnblockCondition.value);
            }
            if (blockedPerUnitSkills.HasFlag(EnumsStorage.UnitSkillType.MeteorCast))
            {
                TryAddUnblockCondition(entity, dstManager, 
                    meteorCastSkillUnblockCondition.type, EnumsStorage.UnitSkillType.MeteorCast, meteorCastSkillUnblockCondition.value);
            }
        }

        /// <summary>
        /// Returns without change for None, appends a Health condition holding the skill and
        /// threshold value, and throws NotImplementedException for every other type.
        /// </summary>
        private void TryAddUnblockCondition(Entity entity, EntityManager dstManager,
            EnumsStorage.SkillPerUnitUnblockType type, EnumsStorage.UnitSkillType skill, float value)
        {
            if (type == EnumsStorage.SkillPerUnitUnblockType.None)
            {
                return;
            }

            if (type == EnumsStorage.SkillPerUnitUnblockType.Health)
            {
                var buffer = LazyGetBuffer<SkillHealthUnblockConditionBuffer>(entity, dstManager);
                buffer.Add(new SkillHealthUnblockConditionBuffer()
                {
                    value = value,
                    skill = skill
                });
                return;
            }
            
            throw new NotImplementedException($"Unblock condition for {type} not implemented!");
        }

        /// <summary>
        /// Adds the buffer on the first call for an entity and returns the existing one afterwards,
        /// so later conditions append to the same buffer.
        /// </summary>
        private DynamicBuffer<T> LazyGetBuffer<T>(Entity entity, EntityManager dstManager) where T: unmanaged, IBufferElementData
        {
            if (!dstManager.HasComponent<T>(entity))
            {
                return dstManager.AddBuffer<T>(entity);
            }
            else
            {
                return dstManager.GetBuffer<T>(entity);
            }
        }
        
        /// <summary>
        /// Called by Unity in the editor when inspector values change; it only ever raises values
        /// or switches the summon mode, never lowers a max.
        /// </summary>
        private void OnValidate()
        {
            if (summonSkill.mode == SummonSkill.SummonMode.AroundTarget)
            {
                // Comparing the component to false uses Unity's object-to-bool conversion, so this
                // is true when no EnemyProxy is attached.
                if (UtilityMethods.IsAllBitSet(allSkillsForUnit, EnumsStorage.UnitSkillType.Summon) &&
                    GetComponent<EnemyProxy>() == false)
                {
                    summonSkill.mode = SummonSkill.SummonMode.RandomInCircle;
                    Debug.LogError($"Around Target mode not supported for player summoner!");
                }
            
                // Runs whenever the mode was AroundTarget on entry, even if it was just switched
                // to RandomInCircle above.
                summonSkill.spawnBatchesCount = 1;
            }
            
            // Raises each max to its min when smaller; for example countInBatchMin 5 with
            // countInBatchMax 3 becomes 5 and 5.
            ProcessMinMax(summonSkill.batchesSpawnRadiusMin, ref summonSkill.batchesSpawnRadiusMax);
            ProcessMinMax(summonSkill.batchSpawnAreaRadiusMin, ref summonSkill.batchSpawnAreaRadiusMax);
            ProcessMinMax(summonSkill.countInBatchMin, ref summonSkill.countInBatchMax);
            
            // castDuration ends at least as large as the biggest of the three delays; delays 0.5,
            // 2 and 1.2 with castDuration 1 leave castDuration at 2.
            ProcessMinMax(cocoonSkill.enterCocoonDelay, ref cocoonSkill.castDuration);
            ProcessMinMax(cocoonSkill.exitCocoonDelay, ref cocoonSkill.castDuration);
            ProcessMinMax(cocoonSkill.explosionDelay, ref cocoonSkill.castDuration);
            
            // Keeps cooldown at least 1 above castDuration; castDuration 2 with cooldown 1.5 gives
            // cooldown 3.
            ProcessMinMax(cocoonSkill.castDuration + 1f, ref cocoonSkill.cooldown);
        }

        /// <summary>
        /// Both overloads change max through ref and leave it alone when min is not greater.
        /// </summary>
        private void ProcessMinMax(int min, ref int max)
        {
            if (min > max)
            {
                max = min;
            }
        }
        private void ProcessMinMax(float min, ref float max)
        {
            if (min > max)
            {
                max = min;
            }
        }
        
        /// <summary>
        /// Pairs an unblock type with the threshold value that Convert passes on for Health
        /// conditions.
        /// </summary>
        [Serializable]
        public struct UnblockConditionData
        {
            public EnumsStorage.SkillPerUnitUnblockType type;
            [ValueDependField(nameof(type), EnumsStorage.SkillPerUnitUnblockType.Custom, true)]
            public float value;
        }
    }
}
