/*
 * Reads per-unit skill information from a shared SkillsContainer and attaches the ECS components a
 * skill needs when it is granted. A system calls InitializeRead to capture the container and a
 * read-only ObjectId lookup. The instance methods then turn an Entity into its ObjectId value and
 * forward the query to the container under that key. AddComponentsForSkill is a separate static
 * path that makes structural changes through EntityManager and does not touch the read handles.
 * For some skills it also sets that skill's bit in the entity's SkillsData auto-cast flags.
 */
using System;
using Components;
using Components.RawComponents;
using Components.Skills;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Utility.EnumsStorage;

namespace Utility
{
    /// <summary>
    /// The fields are assigned only in InitializeRead, so instances should be built through it
    /// rather than by the default constructor.
    /// </summary>
    public struct SkillsUtility
    {
        [ReadOnly] private SkillsContainer _containerRO;

        /// <summary>
        /// Every container call is keyed by the ObjectId value read through this lookup, not by the
        /// Entity itself.
        /// </summary>
        [ReadOnly] private ComponentDataFromEntity<ObjectId> _objectIdDataRO;

        /// <summary>
        /// Passing true to GetComponentDataFromEntity asks for read-only access, which matches the
        /// ReadOnly attribute on the field.
        /// </summary>
        public static SkillsUtility InitializeRead(SystemBase system, SkillsContainer container)
        {
            return new SkillsUtility
            {
                _containerRO = container,
                _objectIdDataRO = system.GetComponentDataFromEntity<ObjectId>(true)
            };
        }

        public bool HasEnabledSkill(Entity e, UnitSkillType type)
        {
            // The && short-circuits, so an entity without ObjectId returns false and the lookup is
            // never indexed. Indexing a missing component would throw.
            return _objectIdDataRO.HasComponent(e) && _containerRO.HasInEnabledSkills(_objectIdDataRO[e].value, type);
        }
        
        public bool GetEnabledSkillsMask(Entity e, out UnitSkillType enabledSkillsMask)
        {
            // This assignment must come before the && because the container call may be skipped.
            // If the entity has no ObjectId, the caller gets false with the mask left as None.
            enabledSkillsMask = UnitSkillType.None;
            return _objectIdDataRO.HasComponent(e) && _containerRO.GetEnabledSkillsMask(_objectIdDataRO[e].value, out enabledSkillsMask);
        }

        public bool GetSkillAttackSpeedMultiplier(Entity e, out float value, UnitSkillType type)
        {
            // Unlike the two methods above, there is no HasComponent guard here, so the entity
            // must already carry ObjectId. The bool result comes only from the container.
            return _containerRO.GetSkillAttackSpeedMultiplier(_objectIdDataRO[e].value, out value, type);
        }

        /// <summary>
        /// Each GetSkillData overload is chosen by the type of its out parameter, and each makes
        /// the same unguarded ObjectId lookup. These methods return nothing, so they give no sign
        /// of whether the unit has the skill; HasEnabledSkill answers that.
        /// </summary>
        public void GetSkillData(Entity e, out SplashSkill skill)
        {
            _containerRO.GetSkillData(_objectIdDataRO[e].value, out skill);
        }

        public void GetSkillData(Entity e, out BerserkSkill skill)
        {
            _containerRO.GetSkillData(_objectIdDataRO[e].value, out skill);
        }

        public void GetSkillData(Entity e, out HealerSkill skill)
        {
            _containerRO.GetSkillData(_objectIdDataRO[e].value, out skill);
        }

        public void GetSkillData(Entity e, out MassHealSkill skill)
        {
            _containerRO.GetSkillData(_objectIdDataRO[e].value, out skill);
        }

        public void GetSkillData(Entity e, out ArrowProtectionSkill skill)
        {
            _containerRO.GetSkillData(_objectIdDataRO[e].value, out skill);
        }

        public void GetSkillData(Entity e, out MagicalShellSkill skill)
        {
            _containerRO.GetSkillData(_objectIdDataRO[e].value, out skill);
        }

        public void GetSkillData(Entity e, out LastStandSkill skill)
        {
            _containerRO.GetSkillData(_objectIdDataRO[e].value, out skill);
        }

        public void GetSkillData(Entity e, out RageSkill skill)
        {
            _containerRO.GetSkillData(_objectIdDataRO[e].value, out skill);
        }

        public void GetSkillData(Entity e, out DodgeSkill skill)
        {
            _containerRO.GetSkillData(_objectIdDataRO[e].value, out skill);
        }

        public void GetSkillData(Entity e, out CriticalHitSkill skill)
        {
            _containerRO.GetSkillData(_objectIdDataRO[e].value, out skill);
        }

        public void GetSkillData(Entity e, out BranderExplodeSkill skill)
        {
            _containerRO.GetSkillData(_objectIdDataRO[e].value, out skill);
        }

        public void GetSkillData(Entity e, out SpearmanSkill skill)
        {
            _containerRO.GetSkillData(_objectIdDataRO[e].value, out skill);
        }

        public void GetSkillData(Entity e, out CavalrySkill skill)
        {
            _containerRO.GetSkillData(_objectIdDataRO[e].value, out skill);
        }

        public void GetSkillData(Entity e, out SpeedsSkill skill)
        {
            _containerRO.GetSkillData(_objectIdDataRO[e].value, out skill);
        }

        public void GetSkillData(Entity e, out HorseDoseSkill skill)
        {
            _containerRO.GetSkillData(_objectIdDataRO[e].value, out skill);
        }

        public void GetSkillData(Entity e, out HealthRegenSkill skill)
        {
            _containerRO.GetSkillData(_objectIdDataRO[e].value, out skill);
        }
        
        public void GetSkillData(Entity e, out ExplosiveArrowsSkill skill)
        {
            _containerRO.GetSkillData(_objectIdDataRO[e].value, out skill);
        }

        public void GetSkillData(Entity e, out SummonSkill skill)
        {
            _containerRO.GetSkillData(_objectIdDataRO[e].value, out skill);
        }

        public void GetSkillData(Entity e, out EnemyResurrectionSkill skill)
        {
            _containerRO.GetSkillData(_objectIdDataRO[e].value, out skill);
        }

        public void GetSkillData(Entity e, out PlayerResurrectionSkill skill)
        {
            _containerRO.GetSkillData(_objectIdDataRO[e].value, out skill);
        }

        public void GetSkillData(Entity e, out KamikazeSkill skill)
        {
            _containerRO.GetSkillData(_objectIdDataRO[e].value, out skill);
        }

        public void GetSkillData(Entity e, out MeteorCastSkill skill)
        {
            _containerRO.GetSkillData(_objectIdDataRO[e].value, out skill);
        }
        public void GetSkillData(Entity e, out CocoonSkill skill)
        {
            _containerRO.GetSkillData(_objectIdDataRO[e].value, out skill);
        }
        
        /// <summary>
        /// This method is static and uses no instance state. Because it calls EntityManager
        /// directly, it makes immediate structural changes and must run where those are allowed.
        /// Cases that only break add nothing for their skill. Some skills set auto-cast depending
        /// on the Enemy component: a Summon skill on an entity with Enemy gets both its auto-cast
        /// bit and Summoner, while one without Enemy gets only Summoner.
        /// </summary>
        public static void AddComponentsForSkill(UnitSkillType type, Entity e, EntityManager manager)
        {
            switch (type)
            {
                case UnitSkillType.None:
                    break;
                case UnitSkillType.Splash:
                    break;
                case UnitSkillType.Heal:
                    // EnableAutoCast reads SkillsData, so in this and every other auto-cast branch
                    // the entity must already have that component.
                    EnableAutoCast(e, manager, UnitSkillType.Heal);
                    manager.AddComponent<Healer>(e);
                    break;
                case UnitSkillType.MassHeal:
                    manager.AddComponent<MassHealer>(e);
                    break;
                case UnitSkillType.Critical:
                    break;
                case UnitSkillType.Dodge:
                    break;
                case UnitSkillType.ArrowsProtection:
                    break;
                case UnitSkillType.Berserk:
                    break;
                case UnitSkillType.BranderExplosion:
                    break;
                case UnitSkillType.Rage:
                    break;
                case UnitSkillType.LastStand:
                    break;
                case UnitSkillType.CavalryAttack:
                    manager.AddComponent<CavalrySkillData>(e);
                    break;
                case UnitSkillType.SpearmanBonus:
                    break;
                case UnitSkillType.KnockdownImmunity:
                    break;
                case UnitSkillType.Speeds:
                    break;
                case UnitSkillType.HorseDose:
                    break;
                case UnitSkillType.HealthRegen:
                    break;
                case UnitSkillType.ExplosiveArrows:
                    break;
                case UnitSkillType.Kamikaze:
                    break;
                case UnitSkillType.Summon:
                    // Units without Enemy still receive Summoner, but their auto-cast bit for
                    // Summon is left unchanged.
                    if(manager.HasComponent<Enemy>(e)){EnableAutoCast(e, manager, UnitSkillType.Summon);}
                    manager.AddComponent<Summoner>(e);
                    break;
                case UnitSkillType.EnemyResurrection:
                    if(manager.HasComponent<Enemy>(e)){EnableAutoCast(e, manager, UnitSkillType.EnemyResurrection);}
                    manager.AddComponent<EnemyResurrector>(e);
                    break;
                case UnitSkillType.PlayerResurrection:
                    // Unlike the Enemy-gated skills, PlayerResurrection turns on auto-cast for
                    // every entity that receives it.
                    EnableAutoCast(e, manager, UnitSkillType.PlayerResurrection);
                    manager.AddComponent<PlayerResurrector>(e);
                    break;
                case UnitSkillType.MeteorCast:
                    if(manager.HasComponent<Enemy>(e)){EnableAutoCast(e, manager, UnitSkillType.MeteorCast);} 
                    manager.AddComponent<MeteorCaster>(e);
                    break;
                case UnitSkillType.MagicalShell:
                    break;
                case UnitSkillType.Cocoon:
                    if(manager.HasComponent<Enemy>(e)){EnableAutoCast(e, manager, UnitSkillType.Cocoon);} 
                    manager.AddComponent<CocoonCaster>(e);
                    break;
                default:
                    // Any value without its own case reaches this throw, including a value that
                    // combines several skill bits, since each case matches a single value.
                    throw new NotImplementedException($"Skill type {type} not implemented!");
            }
        }

        /// <summary>
        /// This is a read-modify-write sequence. GetComponentData returns a struct copy, so the
        /// change only takes effect once SetComponentData writes it back.
        /// </summary>
        private static void EnableAutoCast(Entity e, EntityManager manager, UnitSkillType skillType)
        {
            var skillData = manager.GetComponentData<SkillsData>(e);
            // Bitwise OR adds the skill and keeps the others. For example, flags holding Heal
            // become Heal plus Summon after a Summon call. Repeating the call leaves them
            // unchanged.
            skillData.autoCastSkillsState |= skillType;
            manager.SetComponentData(e, skillData);
        }
    }
}
