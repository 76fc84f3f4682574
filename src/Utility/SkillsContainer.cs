/*
 * Keeps per-unit skill state keyed by an int objectId in native hash maps. A header map holds
 * three skill masks per object: every skill the unit has, the ones enabled by default, and the
 * ones enabled now. Each skill kind with parameters also gets an initial map and an active map.
 * During conversion the AddSkillInitial methods store a skill's parameters in the initial map,
 * copy them into the active map when the skill starts enabled, and set the matching header bits.
 * At run time EnableSkillFromDefault copies initial parameters into active maps, AddSkillOverride
 * replaces active parameters, and the Get and Has methods read the active maps and header masks.
 * ResetToInitial rebuilds the active side from the enabled-by-default mask, and Dispose frees
 * every map that Initialize allocated.
 */
using Components.Skills;
using Systems;
using Systems.Conversion;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility.EnumsStorage;

namespace Utility
{
    /// <summary>
    /// Value type holding only native hash map handles. Copying it, as ResetToInitial does into its
    /// job, gives another handle set over the same native storage. Writes through any copy are seen
    /// by all copies, so only one copy should be disposed.
    /// </summary>
    public struct SkillsContainer : System.IDisposable
    {
        #region Declaration
        /// <summary>
        /// Per-object bookkeeping with the allSkillsForUnit, enabledByDefault and
        /// currentlyEnabledSkills masks. An object gets its entry the first time any skill is
        /// registered for it. EnableSkillFromDefault indexes this map directly, so it needs that
        /// entry to exist.
        /// </summary>
        private NativeParallelHashMap<int,SkillsHeader> _skillsHeader;
        // --- Initial data for each skill ---
        private NativeParallelHashMap<int, SplashSkill> _splashSkillInitialData;
        /// <summary>
        /// The Initial maps keep the parameters registered during conversion. Only the
        /// AddSkillInitialWithData path writes them. They are the source that
        /// EnableSkillFromDefault and ResetToInitial copy from, and the source that
        /// GetSkillInitialData reads.
        /// </summary>
        private NativeParallelHashMap<int, BerserkSkill> _berserkSkillInitialData;
        private NativeParallelHashMap<int, HealerSkill> _healerSkillInitialData;
        private NativeParallelHashMap<int, MassHealSkill> _massHealSkillInitialData;
        private NativeParallelHashMap<int, ArrowProtectionSkill> _arrowProtectionSkillInitialData;
        private NativeParallelHashMap<int, MagicalShellSkill> _magicalShellSkillInitialData;
        private NativeParallelHashMap<int, LastStandSkill> _lastStandSkillInitialData;
        private NativeParallelHashMap<int, RageSkill> _rageSkillInitialData;
        private NativeParallelHashMap<int, DodgeSkill> _dodgeSkillInitialData;
        private NativeParallelHashMap<int, CriticalHitSkill> _criticalHitSkillInitialData;
        private NativeParallelHashMap<int, BranderExplodeSkill> _branderExplodeSkillInitialData;
        private NativeParallelHashMap<int, SpearmanSkill> _spearmanSkillInitialData;
        private NativeParallelHashMap<int, CavalrySkill> _cavalrySkillInitialData;
        private NativeParallelHashMap<int, SpeedsSkill> _speedsSkillInitialData;
        private NativeParallelHashMap<int, HorseDoseSkill> _horseDoseSkillInitialData;
        private NativeParallelHashMap<int, HealthRegenSkill> _healthRegenSkillInitialData;
        private NativeParallelHashMap<int, ExplosiveArrowsSkill> _explosiveArrowsSkillInitialData;
        private NativeParallelHashMap<int, SummonSkill> _summonSkillInitialData;
        private NativeParallelHashMap<int, EnemyResurrectionSkill> _enemyResurrectionSkillInitialData;
        private NativeParallelHashMap<int, PlayerResurrectionSkill> _playerResurrectionSkillInitialData;
        private NativeParallelHashMap<int, KamikazeSkill> _kamikazeSkillInitialData;
        private NativeParallelHashMap<int, MeteorCastSkill> _meteorCastSkillInitialData;
        private NativeParallelHashMap<int, CocoonSkill> _cocoonSkillInitialData;

        // --- Active data for each skill ---
        private NativeParallelHashMap<int, SplashSkill> _splashSkillActiveData;
        /// <summary>
        /// The Active maps hold the parameters in use now. An entry is added when a skill starts
        /// enabled, when EnableSkillFromDefault enables it, or when it is overridden. Nothing here
        /// removes a single entry; only ResetToInitial empties them all and refills them.
        /// </summary>
        private NativeParallelHashMap<int, BerserkSkill> _berserkSkillActiveData;
        private NativeParallelHashMap<int, HealerSkill> _healerSkillActiveData;
        private NativeParallelHashMap<int, MassHealSkill> _massHealSkillActiveData;
        private NativeParallelHashMap<int, ArrowProtectionSkill> _arrowProtectionSkillActiveData;
        private NativeParallelHashMap<int, MagicalShellSkill> _magicalShellSkillActiveData;
        private NativeParallelHashMap<int, LastStandSkill> _lastStandSkillActiveData;
        private NativeParallelHashMap<int, RageSkill> _rageSkillActiveData;
        private NativeParallelHashMap<int, DodgeSkill> _dodgeSkillActiveData;
        private NativeParallelHashMap<int, CriticalHitSkill> _criticalHitSkillActiveData;
        private NativeParallelHashMap<int, BranderExplodeSkill> _branderExplodeSkillActiveData;
        private NativeParallelHashMap<int, SpearmanSkill> _spearmanSkillActiveData;
        private NativeParallelHashMap<int, CavalrySkill> _cavalrySkillActiveData;
        private NativeParallelHashMap<int, SpeedsSkill> _speedsSkillActiveData;
        private NativeParallelHashMap<int, HorseDoseSkill> _horseDoseSkillActiveData;
        private NativeParallelHashMap<int, HealthRegenSkill> _healthRegenSkillActiveData;
        private NativeParallelHashMap<int, ExplosiveArrowsSkill> _explosiveArrowsSkillActiveData;
        private NativeParallelHashMap<int, SummonSkill> _summonSkillActiveData;
        private NativeParallelHashMap<int, EnemyResurrectionSkill> _enemyResurrectionSkillActiveData;
        private NativeParallelHashMap<int, PlayerResurrectionSkill> _playerResurrectionSkillActiveData;
        private NativeParallelHashMap<int, KamikazeSkill> _kamikazeSkillActiveData;
        private NativeParallelHashMap<int, MeteorCastSkill> _meteorCastSkillActiveData;
        private NativeParallelHashMap<int, CocoonSkill> _cocoonSkillActiveData;
        #endregion

        #region API methods

        #region Public

        /// <summary>
        /// Builds a usable container by allocating the header map and every initial and active map.
        /// Every other member indexes these maps, so this must come first. The maps are Persistent,
        /// so the returned container must be disposed later.
        /// </summary>
        public static SkillsContainer Initialize(ConversionPostProcessingSystem system)
        {
            // A default-constructed struct has no allocated maps and IsCreated is false for each.
            // That is why every field is passed by ref below to be assigned.
            var container = new SkillsContainer();

            // New HashMaps for skills header data      
            InitializeSkillMap(ref container._skillsHeader);
            
            // New HashMaps for skills initial data
            InitializeSkillMap(ref container._splashSkillInitialData);
            InitializeSkillMap(ref container._berserkSkillInitialData);
            InitializeSkillMap(ref container._healerSkillInitialData);
            InitializeSkillMap(ref container._massHealSkillInitialData);
            InitializeSkillMap(ref container._arrowProtectionSkillInitialData);
            InitializeSkillMap(ref container._magicalShellSkillInitialData);
            InitializeSkillMap(ref container._lastStandSkillInitialData);
            InitializeSkillMap(ref container._rageSkillInitialData);
            InitializeSkillMap(ref container._dodgeSkillInitialData);
            InitializeSkillMap(ref container._criticalHitSkillInitialData);
            InitializeSkillMap(ref container._branderExplodeSkillInitialData);
            InitializeSkillMap(ref container._spearmanSkillInitialData);
            InitializeSkillMap(ref container._cavalrySkillInitialData);
            InitializeSkillMap(ref container._speedsSkillInitialData);
            InitializeSkillMap(ref container._horseDoseSkillInitialData);
            InitializeSkillMap(ref container._healthRegenSkillInitialData);
            InitializeSkillMap(ref container._explosiveArrowsSkillInitialData);
            InitializeSkillMap(ref container._summonSkillInitialData);
            InitializeSkillMap(ref container._enemyResurrectionSkillInitialData);
            InitializeSkillMap(ref container._playerResurrectionSkillInitialData);
            InitializeSkillMap(ref container._kamikazeSkillInitialData);
            InitializeSkillMap(ref container._meteorCastSkillInitialData);
            InitializeSkillMap(ref container._cocoonSkillInitialData);

            // New HashMaps for skills active data
            InitializeSkillMap(ref container._splashSkillActiveData);
            InitializeSkillMap(ref container._berserkSkillActiveData);
            InitializeSkillMap(ref container._healerSkillActiveData);
            InitializeSkillMap(ref container._massHealSkillActiveData);
            InitializeSkillMap(ref container._arrowProtectionSkillActiveData);
            InitializeSkillMap(ref container._magicalShellSkillActiveData);
            InitializeSkillMap(ref container._lastStandSkillActiveData);
            InitializeSkillMap(ref container._rageSkillActiveData);
            InitializeSkillMap(ref container._dodgeSkillActiveData);
            InitializeSkillMap(ref container._criticalHitSkillActiveData);
            InitializeSkillMap(ref container._branderExplodeSkillActiveData);
            InitializeSkillMap(ref container._spearmanSkillActiveData);
            InitializeSkillMap(ref container._cavalrySkillActiveData);
            InitializeSkillMap(ref container._speedsSkillActiveData);
            InitializeSkillMap(ref container._horseDoseSkillActiveData);
            InitializeSkillMap(ref container._healthRegenSkillActiveData);
            InitializeSkillMap(ref container._explosiveArrowsSkillActiveData);
            InitializeSkillMap(ref container._summonSkillActiveData);
            InitializeSkillMap(ref container._enemyResurrectionSkillActiveData);
            InitializeSkillMap(ref container._playerResurrectionSkillActiveData);
            InitializeSkillMap(ref container._kamikazeSkillActiveData);
            InitializeSkillMap(ref container._meteorCastSkillActiveData);
            InitializeSkillMap(ref container._cocoonSkillActiveData);

            // The returned copy carries the map handles, and the caller now owns them until
            // Dispose.
            return container;
        }

        /// <summary>
        /// Restores every object's active skills to its enabled-by-default set. Overrides from
        /// AddSkillOverride and skills enabled later through EnableSkillFromDefault are lost.
        /// Initial data and the allSkillsForUnit and enabledByDefault masks stay as registered.
        /// </summary>
        public void ResetToInitial(GameWorldUnloaderSystem system)
        {
            // Run executes the Burst-compiled job at once on the calling thread, so the reset is
            // complete when this method returns.
            new ResetSkillsJob
            {
                // The job receives a copy of this struct, but its map handles point at the same
                // native storage. The clearing and refilling done inside the job therefore change
                // this container.
                container = this
            }.Run();
        }

        /// <summary>
        /// Registers a skill kind that has no parameter map here, such as KnockdownImmunity, which
        /// EnableSkillFromDefault handles by its header bit alone. Only the header masks change; no
        /// initial or active data is stored.
        /// </summary>
        public void AddSkillInitialWithoutData(ConversionPostProcessingSystem system, int objectId, UnitSkillType type, bool enabledInitially)
        {
            AddSkillInitialWithoutData(objectId, enabledInitially, type);
        }

        /// <summary>
        /// Each typed overload below pairs one skill's initial and active maps with its
        /// UnitSkillType flag and forwards to the generic helper. The flag given here must be the
        /// one EnableSkillFromDefault tests before copying into the same map. Otherwise enabling by
        /// flag would read a map that has no entry for this object.
        /// </summary>
        public void AddSkillInitialWithData(ConversionPostProcessingSystem system, int objectId, SplashSkill skill, bool enabledInitially)
        {
            AddSkillInitialWithData(
                objectId, 
                _splashSkillInitialData, 
                _splashSkillActiveData, 
                skill, 
                enabledInitially, 
                UnitSkillType.Splash);
        }

        public void AddSkillInitialWithData(ConversionPostProcessingSystem system, int objectId, BerserkSkill skill, bool enabledInitially)
        {
            AddSkillInitialWithData(
                objectId, 
                _berserkSkillInitialData, 
                _berserkSkillActiveData, 
                skill, 
                enabledInitially, 
                UnitSkillType.Berserk);
        }

        /// <summary>
        /// HealerSkill data is registered under the Heal flag, the same flag EnableSkillFromDefault
        /// uses for the healer maps.
        /// </summary>
        public void AddSkillInitialWithData(ConversionPostProcessingSystem system, int objectId, HealerSkill skill, bool enabledInitially)
        {
            AddSkillInitialWithData(
                objectId, 
                _healerSkillInitialData, 
                _healerSkillActiveData, 
                skill, 
                enabledInitially, 
                UnitSkillType.Heal);
        }

        public void AddSkillInitialWithData(ConversionPostProcessingSystem system, int objectId, MassHealSkill skill, bool enabledInitially)
        {
            AddSkillInitialWithData(
                objectId, 
                _massHealSkillInitialData, 
                _massHealSkillActiveData, 
                skill, 
                enabledInitially, 
                UnitSkillType.MassHeal);
        }
        
        public void AddSkillInitialWithData(ConversionPostProcessingSystem system, int objectId, ArrowProtectionSkill skill, bool enabledInitially)
        {
            AddSkillInitialWithData(
                objectId, 
                _arrowProtectionSkillInitialData, 
                _arrowProtectionSkillActiveData, 
                skill, 
                enabledInitially, 
                UnitSkillType.ArrowsProtection);
        }

        public void AddSkillInitialWithData(ConversionPostProcessingSystem system, int objectId, MagicalShellSkill skill, bool enabledInitially)
        {
            AddSkillInitialWithData(
                objectId, 
                _magicalShellSkillInitialData, 
                _magicalShellSkillActiveData, 
                skill, 
                enabledInitially, 
                UnitSkillType.MagicalShell);
        }

        public void AddSkillInitialWithData(ConversionPostProcessingSystem system, int objectId, LastStandSkill skill, bool enabledInitially)
        {
            AddSkillInitialWithData(
                objectId, 
                _lastStandSkillInitialData, 
                _lastStandSkillActiveData, 
                skill, 
                enabledInitially, 
                UnitSkillType.LastStand);
        }

        public void AddSkillInitialWithData(ConversionPostProcessingSystem system, int objectId, RageSkill skill, bool enabledInitially)
        {
            AddSkillInitialWithData(
                objectId, 
                _rageSkillInitialData, 
                _rageSkillActiveData, 
                skill, 
                enabledInitially, 
                UnitSkillType.Rage);
        }

        public void AddSkillInitialWithData(ConversionPostProcessingSystem system, int objectId, DodgeSkill skill, bool enabledInitially)
        {
            AddSkillInitialWithData(
                objectId, 
                _dodgeSkillInitialData, 
                _dodgeSkillActiveData, 
                skill, 
                enabledInitially, 
                UnitSkillType.Dodge);
        }

        /// <summary>
        /// CriticalHitSkill goes with the Critical flag. Map and flag names differ for several
        /// kinds, including Heal, ArrowsProtection, BranderExplosion, SpearmanBonus and
        /// CavalryAttack, so follow the pairs in these overloads rather than the names.
        /// </summary>
        public void AddSkillInitialWithData(ConversionPostProcessingSystem system, int objectId, CriticalHitSkill skill, bool enabledInitially)
        {
            AddSkillInitialWithData(
                objectId, 
                _criticalHitSkillInitialData, 
                _criticalHitSkillActiveData, 
                skill, 
                enabledInitially, 
                UnitSkillType.Critical);
        }

        public void AddSkillInitialWithData(ConversionPostProcessingSystem system, int objectId, BranderExplodeSkill skill, bool enabledInitially)
        {
            AddSkillInitialWithData(
                objectId, 
                _branderExplodeSkillInitialData, 
                _branderExplodeSkillActiveData, 
                skill, 
                enabledInitially, 
                UnitSkillType.BranderExplosion);
        }

        public void AddSkillInitialWithData(ConversionPostProcessingSystem system, int objectId, SpearmanSkill skill, bool enabledInitially)
        {
            AddSkillInitialWithData(
                objectId, 
                _spearmanSkillInitialData, 
                _spearmanSkillActiveData, 
                skill, 
                enabledInitially, 
                UnitSkillType.SpearmanBonus);
        }

        public void AddSkillInitialWithData(ConversionPostProcessingSystem system, int objectId, CavalrySkill skill, bool enabledInitially)
        {
            AddSkillInitialWithData(
                objectId, 
                _cavalrySkillInitialData, 
                _cavalrySkillActiveData, 
                skill, 
                enabledInitially, 
                UnitSkillType.CavalryAttack);
        }

        public void AddSkillInitialWithData(ConversionPostProcessingSystem system, int objectId, SpeedsSkill skill, bool enabledInitially)
        {
            AddSkillInitialWithData(
                objectId, 
                _speedsSkillInitialData, 
                _speedsSkillActiveData, 
                skill,
                enabledInitially,
                UnitSkillType.Speeds);
        }

        public void AddSkillInitialWithData(ConversionPostProcessingSystem system, int objectId, HorseDoseSkill skill, bool enabledInitially)
        {
            AddSkillInitialWithData(
                objectId, 
                _horseDoseSkillInitialData, 
                _horseDoseSkillActiveData, 
                skill, 
                enabledInitially, 
                UnitSkillType.HorseDose);
        }

        public void AddSkillInitialWithData(ConversionPostProcessingSystem system, int objectId, HealthRegenSkill skill, bool enabledInitially)
        {
            AddSkillInitialWithData(
                objectId, 
                _healthRegenSkillInitialData, 
                _healthRegenSkillActiveData, 
                skill, 
                enabledInitially, 
                UnitSkillType.HealthRegen);
        }

        public void AddSkillInitialWithData(ConversionPostProcessingSystem system, int objectId, ExplosiveArrowsSkill skill, bool enabledInitially)
        {
            AddSkillInitialWithData(
                objectId, 
                _explosiveArrowsSkillInitialData, 
                _explosiveArrowsSkillActiveData, 
                skill, 
                enabledInitially, 
                UnitSkillType.ExplosiveArrows);
        }

        public void AddSkillInitialWithData(ConversionPostProcessingSystem system, int objectId, SummonSkill skill, bool enabledInitially)
        {
            AddSkillInitialWithData(
                objectId, 
                _summonSkillInitialData, 
                _summonSkillActiveData, 
                skill, 
                enabledInitially, 
                UnitSkillType.Summon);
        }

        public void AddSkillInitialWithData(ConversionPostProcessingSystem system, int objectId, EnemyResurrectionSkill skill, bool enabledInitially)
        {
            AddSkillInitialWithData(
                objectId, 
                _enemyResurrectionSkillInitialData, 
                _enemyResurrectionSkillActiveData, 
                skill, 
                enabledInitially, 
                UnitSkillType.EnemyResurrection);
        }

        public void AddSkillInitialWithData(ConversionPostProcessingSystem system, int objectId, PlayerResurrectionSkill skill, bool enabledInitially)
        {
            AddSkillInitialWithData(
                objectId, 
                _playerResurrectionSkillInitialData, 
                _playerResurrectionSkillActiveData, 
                skill, 
                enabledInitially, 
                UnitSkillType.PlayerResurrection);
        }

        public void AddSkillInitialWithData(ConversionPostProcessingSystem system, int objectId, KamikazeSkill skill, bool enabledInitially)
        {
            AddSkillInitialWithData(
                objectId, 
                _kamikazeSkillInitialData, 
                _kamikazeSkillActiveData, 
                skill, 
                enabledInitially, 
                UnitSkillType.Kamikaze);
        }

        public void AddSkillInitialWithData(ConversionPostProcessingSystem system, int objectId, MeteorCastSkill skill, bool enabledInitially)
        {
            AddSkillInitialWithData(
                objectId, 
                _meteorCastSkillInitialData, 
                _meteorCastSkillActiveData, 
                skill, 
                enabledInitially, 
                UnitSkillType.MeteorCast);
        }

        public void AddSkillInitialWithData(ConversionPostProcessingSystem system, int objectId, CocoonSkill skill, bool enabledInitially)
        {
            AddSkillInitialWithData(
                objectId, 
                _cocoonSkillInitialData, 
                _cocoonSkillActiveData, 
                skill, 
                enabledInitially, 
                UnitSkillType.Cocoon);
        }

        /// <summary>
        /// Replaces or inserts the healer's active parameters only. Initial data and header masks
        /// are untouched, so HasInEnabledSkills gives the same answer as before. The next
        /// ResetToInitial discards the override in favour of the initial data. A later
        /// EnableSkillFromDefault with Heal keeps the override, because it uses TryAdd.
        /// </summary>
        public void AddSkillOverride(int objectId, HealerSkill skill)
        {
            AddSkillOverride(objectId, _healerSkillActiveData, skill);
        }

        /// <summary>
        /// Returns true for Rage, Berserk and LastStand and reads that skill's attack-speed
        /// multiplier from its active data. Any other type leaves value at 1 and returns false.
        /// </summary>
        public bool GetSkillAttackSpeedMultiplier(int objectId, out float value, UnitSkillType type)
        {
            bool result = false;
            // 1 is the neutral multiplier, so a caller can apply value even when false is
            // returned.
            value = 1f;
            // The switch compares the whole type value against each label. A value equal to none
            // of the three labels, such as a mask combining Rage with another flag, returns false
            // and 1. Plain Rage returns the rage multiplier.
            switch (type)
            {
                case UnitSkillType.Rage:
                    result = true;
                    // The active map indexer needs an entry for objectId. A Rage skill registered
                    // as disabled, and never enabled or overridden since, has no active entry
                    // here. Check HasInEnabledSkills before calling.
                    value = _rageSkillActiveData[objectId].attackSpeedMultiplier;
                    break;
                case UnitSkillType.Berserk:
                    result = true;
                    value = _berserkSkillActiveData[objectId].attackSpeedMultiplier;
                    break;
                case UnitSkillType.LastStand:
                    result = true;
                    value = _lastStandSkillActiveData[objectId].attackSpeedMultiplier;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Each GetSkillData overload reads current parameters from the active map of its kind. An
        /// entry exists once the skill was enabled at registration, enabled later or overridden. In
        /// other cases the lookup in the generic GetSkillData finds no key, so check
        /// HasInEnabledSkills first.
        /// </summary>
        public void GetSkillData(int objectId, out SplashSkill skill)
        {
            skill = GetSkillData(objectId, _splashSkillActiveData);
        }

        public void GetSkillData(int objectId, out BerserkSkill skill)
        {
            skill = GetSkillData(objectId, _berserkSkillActiveData);
        }

        public void GetSkillData(int objectId, out HealerSkill skill)
        {
            skill = GetSkillData(objectId, _healerSkillActiveData);
        }

        public void GetSkillData(int objectId, out MassHealSkill skill)
        {
            skill = GetSkillData(objectId, _massHealSkillActiveData);
        }

        public void GetSkillData(int objectId, out ArrowProtectionSkill skill)
        {
            skill = GetSkillData(objectId, _arrowProtectionSkillActiveData);
        }

        public void GetSkillData(int objectId, out MagicalShellSkill skill)
        {
            skill = GetSkillData(objectId, _magicalShellSkillActiveData);
        }

        public void GetSkillData(int objectId, out LastStandSkill skill)
        {
            skill = GetSkillData(objectId, _lastStandSkillActiveData);
        }

        public void GetSkillData(int objectId, out RageSkill skill)
        {
            skill = GetSkillData(objectId, _rageSkillActiveData);
        }

        public void GetSkillData(int objectId, out DodgeSkill skill)
        {
            skill = GetSkillData(objectId, _dodgeSkillActiveData);
        }

        public void GetSkillData(int objectId, out CriticalHitSkill skill)
        {
            skill = GetSkillData(objectId, _criticalHitSkillActiveData);
        }

        public void GetSkillData(int objectId, out BranderExplodeSkill skill)
        {
            skill = GetSkillData(objectId, _branderExplodeSkillActiveData);
        }

        public void GetSkillData(int objectId, out SpearmanSkill skill)
        {
            skill = GetSkillData(objectId, _spearmanSkillActiveData);
        }

        public void GetSkillData(int objectId, out CavalrySkill skill)
        {
            skill = GetSkillData(objectId, _cavalrySkillActiveData);
        }

        public void GetSkillData(int objectId, out SpeedsSkill skill)
        {
            skill = GetSkillData(objectId, _speedsSkillActiveData);
        }

        public void GetSkillData(int objectId, out HorseDoseSkill skill)
        {
            skill = GetSkillData(objectId, _horseDoseSkillActiveData);
        }

        public void GetSkillData(int objectId, out HealthRegenSkill skill)
        {
            skill = GetSkillData(objectId, _healthRegenSkillActiveData);
        }

        public void GetSkillData(int objectId, out ExplosiveArrowsSkill skill)
        {
            skill = GetSkillData(objectId, _explosiveArrowsSkillActiveData);
        }

        public void GetSkillData(int objectId, out SummonSkill skill)
        {
            skill = GetSkillData(objectId, _summonSkillActiveData);
        }

        public void GetSkillData(int objectId, out EnemyResurrectionSkill skill)
        {
            skill = GetSkillData(objectId, _enemyResurrectionSkillActiveData);
        }

        public void GetSkillData(int objectId, out PlayerResurrectionSkill skill)
        {
            skill = GetSkillData(objectId, _playerResurrectionSkillActiveData);
        }

        public void GetSkillData(int objectId, out KamikazeSkill skill)
        {
            skill = GetSkillData(objectId, _kamikazeSkillActiveData);
        }

        public void GetSkillData(int objectId, out MeteorCastSkill skill)
        {
            skill = GetSkillData(objectId, _meteorCastSkillActiveData);
        }

        public void GetSkillData(int objectId, out CocoonSkill skill)
        {
            skill = GetSkillData(objectId, _cocoonSkillActiveData);
        }

        /// <summary>
        /// Reads parameters as registered during conversion, so any AddSkillOverride change is
        /// ignored. An entry exists whenever the kind was registered with data for this object,
        /// enabled or not. Only Berserk, Healer, MassHeal, LastStand and Rage have this accessor.
        /// </summary>
        public void GetSkillInitialData(int objectId, out BerserkSkill skill)
        {
            skill = GetSkillData(objectId, _berserkSkillInitialData);
        }

        public void GetSkillInitialData(int objectId, out HealerSkill skill)
        {
            skill = GetSkillData(objectId, _healerSkillInitialData);
        }

        public void GetSkillInitialData(int objectId, out MassHealSkill skill)
        {
            skill = GetSkillData(objectId, _massHealSkillInitialData);
        }

        public void GetSkillInitialData(int objectId, out LastStandSkill skill)
        {
            skill = GetSkillData(objectId, _lastStandSkillInitialData);
        }

        public void GetSkillInitialData(int objectId, out RageSkill skill)
        {
            skill = GetSkillData(objectId, _rageSkillInitialData);
        }

        private void SafetyCheck(int objectId, UnitSkillType type)
        {
        }
        #endregion

        #region Internal

        /// <summary>
        /// Activates every skill flagged in type for objectId. For each flag that IsAllBitSet finds
        /// in type, the registered initial parameters are copied into the active map, and then type
        /// is applied to currentlyEnabledSkills. type is not compared with enabledByDefault, so any
        /// registered skill can be enabled this way. ReinitializeActiveSkills passes the default
        /// mask.
        /// </summary>
        public void EnableSkillFromDefault(int objectId, UnitSkillType type)
        {
            if (UtilityMethods.IsAllBitSet(type, UnitSkillType.Splash))
            {
                SafetyCheck(objectId, UnitSkillType.Splash);
                // TryAdd leaves an existing active entry in place, so enabling an already active
                // or overridden skill keeps its current parameters. The initial map indexer needs
                // the skill to have been registered with data for this object. A kind registered
                // only through AddSkillInitialWithoutData has no initial entry to read.
                _splashSkillActiveData.TryAdd(objectId, _splashSkillInitialData[objectId]);
            }
            if (UtilityMethods.IsAllBitSet(type, UnitSkillType.Critical))
            {
                SafetyCheck(objectId, UnitSkillType.Critical);
                _criticalHitSkillActiveData.TryAdd(objectId, _criticalHitSkillInitialData[objectId]);
            }
            if (UtilityMethods.IsAllBitSet(type, UnitSkillType.Dodge))
            {
                SafetyCheck(objectId, UnitSkillType.Dodge);
                _dodgeSkillActiveData.TryAdd(objectId, _dodgeSkillInitialData[objectId]);
            }
            if (UtilityMethods.IsAllBitSet(type, UnitSkillType.ArrowsProtection))
            {
                SafetyCheck(objectId, UnitSkillType.ArrowsProtection);
                _arrowProtectionSkillActiveData.TryAdd(objectId, _arrowProtectionSkillInitialData[objectId]);
            }
            if (UtilityMethods.IsAllBitSet(type, UnitSkillType.MagicalShell))
            {
                SafetyCheck(objectId, UnitSkillType.MagicalShell);
                _magicalShellSkillActiveData.TryAdd(objectId, _magicalShellSkillInitialData[objectId]);
            }
            if (UtilityMethods.IsAllBitSet(type, UnitSkillType.Berserk))
            {
                SafetyCheck(objectId, UnitSkillType.Berserk);
                _berserkSkillActiveData.TryAdd(objectId, _berserkSkillInitialData[objectId]);
            }
            if (UtilityMethods.IsAllBitSet(type, UnitSkillType.Heal))
            {
                SafetyCheck(objectId, UnitSkillType.Heal);
                _healerSkillActiveData.TryAdd(objectId, _healerSkillInitialData[objectId]);
            }
            if (UtilityMethods.IsAllBitSet(type, UnitSkillType.MassHeal))
            {
                SafetyCheck(objectId, UnitSkillType.MassHeal);
                _massHealSkillActiveData.TryAdd(objectId, _massHealSkillInitialData[objectId]);
            }
            if (UtilityMethods.IsAllBitSet(type, UnitSkillType.CavalryAttack))
            {
                SafetyCheck(objectId, UnitSkillType.CavalryAttack);
                _cavalrySkillActiveData.TryAdd(objectId, _cavalrySkillInitialData[objectId]);
            }
            if (UtilityMethods.IsAllBitSet(type, UnitSkillType.BranderExplosion))
            {
                SafetyCheck(objectId, UnitSkillType.BranderExplosion);
                _branderExplodeSkillActiveData.TryAdd(objectId, _branderExplodeSkillInitialData[objectId]);
            }
            if (UtilityMethods.IsAllBitSet(type, UnitSkillType.Rage))
            {
                SafetyCheck(objectId, UnitSkillType.Rage);
                _rageSkillActiveData.TryAdd(objectId, _rageSkillInitialData[objectId]);
            }
            if (UtilityMethods.IsAllBitSet(type, UnitSkillType.LastStand))
            {
                SafetyCheck(objectId, UnitSkillType.LastStand);
                _lastStandSkillActiveData.TryAdd(objectId, _lastStandSkillInitialData[objectId]);
            }
            if (UtilityMethods.IsAllBitSet(type, UnitSkillType.SpearmanBonus))
            {
                SafetyCheck(objectId, UnitSkillType.SpearmanBonus);
                _spearmanSkillActiveData.TryAdd(objectId, _spearmanSkillInitialData[objectId]);
            }
            // KnockdownImmunity has no parameter maps, so enabling it only changes its bit in the
            // header below.
            if (UtilityMethods.IsAllBitSet(type, UnitSkillType.KnockdownImmunity))
            {
                SafetyCheck(objectId, UnitSkillType.KnockdownImmunity);
            }
            if (UtilityMethods.IsAllBitSet(type, UnitSkillType.Speeds))
            {
                SafetyCheck(objectId, UnitSkillType.Speeds);
                _speedsSkillActiveData.TryAdd(objectId, _speedsSkillInitialData[objectId]);
            }
            if (UtilityMethods.IsAllBitSet(type, UnitSkillType.HorseDose))
            {
                SafetyCheck(objectId, UnitSkillType.HorseDose);
                _horseDoseSkillActiveData.TryAdd(objectId, _horseDoseSkillInitialData[objectId]);
            }
            if (UtilityMethods.IsAllBitSet(type, UnitSkillType.HealthRegen))
            {
                SafetyCheck(objectId, UnitSkillType.HealthRegen);
                _healthRegenSkillActiveData.TryAdd(objectId, _healthRegenSkillInitialData[objectId]);
            }
            if (UtilityMethods.IsAllBitSet(type, UnitSkillType.ExplosiveArrows))
            {
                SafetyCheck(objectId, UnitSkillType.ExplosiveArrows);
                _explosiveArrowsSkillActiveData.TryAdd(objectId, _explosiveArrowsSkillInitialData[objectId]);
            }
            if (UtilityMethods.IsAllBitSet(type, UnitSkillType.Summon))
            {
                SafetyCheck(objectId, UnitSkillType.Summon);
                _summonSkillActiveData.TryAdd(objectId, _summonSkillInitialData[objectId]);
            }
            if (UtilityMethods.IsAllBitSet(type, UnitSkillType.EnemyResurrection))
            {
                SafetyCheck(objectId, UnitSkillType.EnemyResurrection);
                _enemyResurrectionSkillActiveData.TryAdd(objectId, _enemyResurrectionSkillInitialData[objectId]);
            }
            if (UtilityMethods.IsAllBitSet(type, UnitSkillType.PlayerResurrection))
            {
                SafetyCheck(objectId, UnitSkillType.PlayerResurrection);
                _playerResurrectionSkillActiveData.TryAdd(objectId, _playerResurrectionSkillInitialData[objectId]);
            }
            if (UtilityMethods.IsAllBitSet(type, UnitSkillType.Kamikaze))
            {
                SafetyCheck(objectId, UnitSkillType.Kamikaze);
                _kamikazeSkillActiveData.TryAdd(objectId, _kamikazeSkillInitialData[objectId]);
            }
            if (UtilityMethods.IsAllBitSet(type, UnitSkillType.MeteorCast))
            {
                SafetyCheck(objectId, UnitSkillType.MeteorCast);
                _meteorCastSkillActiveData.TryAdd(objectId, _meteorCastSkillInitialData[objectId]);
            }
            if (UtilityMethods.IsAllBitSet(type, UnitSkillType.Cocoon))
            {
                SafetyCheck(objectId, UnitSkillType.Cocoon);
                _cocoonSkillActiveData.TryAdd(objectId, _cocoonSkillInitialData[objectId]);
            }
            
            // The header entry must exist, which holds once any skill was registered for objectId.
            // The whole type mask goes to SetBit in one call, so a mask naming several skills
            // updates the current mask for all of them together.
            var skill = _skillsHeader[objectId];
            UtilityMethods.SetBit(ref skill.currentlyEnabledSkills, type);
            // SkillsHeader is an unmanaged value and the indexer returned a copy of it. Writing
            // the modified copy back is what stores the change; without this line the new bits
            // would be lost.
            _skillsHeader[objectId] = skill;            
        }

        /// <summary>
        /// ContainsKey is tested first and &amp;&amp; short-circuits, so an objectId with no
        /// registered skills returns false instead of reaching the indexer. The three Has methods
        /// differ only in which header mask they test.
        /// </summary>
        public bool HasInEnabledSkills(int objectId, UnitSkillType type)
        {
            return _skillsHeader.ContainsKey(objectId) && 
                UtilityMethods.IsAllBitSet(_skillsHeader[objectId].currentlyEnabledSkills, type);
        }
        
        /// <summary>
        /// Tests the mask fixed at registration, which ResetToInitial uses as the target state.
        /// </summary>
        public  bool HasInEnabledByDefaultSkills(int objectId, UnitSkillType type)
        {
            return _skillsHeader.ContainsKey(objectId) &&
                   UtilityMethods.IsAllBitSet(_skillsHeader[objectId].enabledByDefault, type);
        }

        /// <summary>
        /// Tests the mask of every kind ever registered for the object, enabled or not.
        /// </summary>
        public bool HasInPossibleSkills(int objectId, UnitSkillType type)
        {
            return _skillsHeader.ContainsKey(objectId) && 
                   UtilityMethods.IsAllBitSet(_skillsHeader[objectId].allSkillsForUnit, type);
        }

        /// <summary>
        /// Returns false with None for an object that has no header. Otherwise it returns true with
        /// the current mask, which can still be None when nothing is enabled.
        /// </summary>
        public bool GetEnabledSkillsMask(int objectId, out UnitSkillType resultMask)
        {
            resultMask = UnitSkillType.None;
            if (!_skillsHeader.ContainsKey(objectId))
            {
                return false;
            }
            
            resultMask = _skillsHeader[objectId].currentlyEnabledSkills;
            return true;
        }
        
        /// <summary>
        /// Same pattern as GetEnabledSkillsMask, reading the registration-time default mask
        /// instead.
        /// </summary>
        public bool GetEnabledByDefaultSkillsMask(int objectId, out UnitSkillType resultMask)
        {
            resultMask = UnitSkillType.None;
            if (!_skillsHeader.ContainsKey(objectId))
            {
                return false;
            }
            
            resultMask = _skillsHeader[objectId].enabledByDefault;
            return true;
        }

        /// <summary>
        /// Same pattern, reading allSkillsForUnit, which gains a bit for each registration whatever
        /// enabledInitially was.
        /// </summary>
        public bool GetPossibleSkillsMask(int objectId, out UnitSkillType resultMask)
        {
            resultMask = UnitSkillType.None;
            if (!_skillsHeader.ContainsKey(objectId))
            {
                return false;
            }
            
            resultMask = _skillsHeader[objectId].allSkillsForUnit;
            return true;
        }

        /// <summary>
        /// ORs the object's currently enabled flags into toCombine. An unknown objectId returns
        /// toCombine unchanged. For example, with Rage enabled and toCombine = Dodge, the result is
        /// Rage | Dodge.
        /// </summary>
        public UnitSkillType CombineWithEnabledSkillsMask(int objectId, UnitSkillType toCombine)
        {
            if (!_skillsHeader.ContainsKey(objectId))
            {
                return toCombine;
            }

            toCombine |= _skillsHeader[objectId].currentlyEnabledSkills;
            return toCombine;
        }

        /// <summary>
        /// Burst-compiled job so the reset runs as native code. ResetToInitial runs it
        /// synchronously through Run.
        /// </summary>
        [BurstCompile]
        private struct ResetSkillsJob : IJob
        {
            /// <summary>
            /// A copy of the container whose handles share storage with the one that scheduled the
            /// job.
            /// </summary>
            public SkillsContainer container;

            public void Execute()
            {
                // Calls the private reset on the copied container. Because the copy shares native
                // storage, this changes the caller's maps.
                container.ReinitializeActiveSkills();
            }
        }

        /// <summary>
        /// Frees every map. The IsCreated guards let it run on a default or partly initialized
        /// container without touching maps that were never allocated. All copies share these maps,
        /// so once one copy is disposed no copy may use them.
        /// </summary>
        public void Dispose()
        {
            if (_skillsHeader.IsCreated) _skillsHeader.Dispose();
            
            // --- Dispose initial data ---
            if (_splashSkillInitialData.IsCreated) _splashSkillInitialData.Dispose();
            if (_berserkSkillInitialData.IsCreated) _berserkSkillInitialData.Dispose();
            if (_healerSkillInitialData.IsCreated) _healerSkillInitialData.Dispose();
            if (_massHealSkillInitialData.IsCreated) _massHealSkillInitialData.Dispose();
            if (_arrowProtectionSkillInitialData.IsCreated) _arrowProtectionSkillInitialData.Dispose();
            if (_magicalShellSkillInitialData.IsCreated) _magicalShellSkillInitialData.Dispose();
            if (_lastStandSkillInitialData.IsCreated) _lastStandSkillInitialData.Dispose();
            if (_rageSkillInitialData.IsCreated) _rageSkillInitialData.Dispose();
            if (_dodgeSkillInitialData.IsCreated) _dodgeSkillInitialData.Dispose();
            if (_criticalHitSkillInitialData.IsCreated) _criticalHitSkillInitialData.Dispose();
            if (_branderExplodeSkillInitialData.IsCreated) _branderExplodeSkillInitialData.Dispose();
            if (_spearmanSkillInitialData.IsCreated) _spearmanSkillInitialData.Dispose();
            if (_cavalrySkillInitialData.IsCreated) _cavalrySkillInitialData.Dispose();
            if (_speedsSkillInitialData.IsCreated) _speedsSkillInitialData.Dispose();
            if (_horseDoseSkillInitialData.IsCreated) _horseDoseSkillInitialData.Dispose();
            if (_healthRegenSkillInitialData.IsCreated) _healthRegenSkillInitialData.Dispose();
            if (_explosiveArrowsSkillInitialData.IsCreated) _explosiveArrowsSkillInitialData.Dispose();
            if (_summonSkillInitialData.IsCreated) _summonSkillInitialData.Dispose();
            if (_enemyResurrectionSkillInitialData.IsCreated) _enemyResurrectionSkillInitialData.Dispose();
            if (_playerResurrectionSkillInitialData.IsCreated) _playerResurrectionSkillInitialData.Dispose();
            if (_kamikazeSkillInitialData.IsCreated) _kamikazeSkillInitialData.Dispose();
            if (_meteorCastSkillInitialData.IsCreated) _meteorCastSkillInitialData.Dispose();
            if (_cocoonSkillInitialData.IsCreated) _cocoonSkillInitialData.Dispose();

            // --- Dispose active data ---
            if (_splashSkillActiveData.IsCreated) _splashSkillActiveData.Dispose();
            if (_berserkSkillActiveData.IsCreated) _berserkSkillActiveData.Dispose();
            if (_healerSkillActiveData.IsCreated) _healerSkillActiveData.Dispose();
            if (_massHealSkillActiveData.IsCreated) _massHealSkillActiveData.Dispose();
            if (_arrowProtectionSkillActiveData.IsCreated) _arrowProtectionSkillActiveData.Dispose();
            if (_magicalShellSkillActiveData.IsCreated) _magicalShellSkillActiveData.Dispose();
            if (_lastStandSkillActiveData.IsCreated) _lastStandSkillActiveData.Dispose();
            if (_rageSkillActiveData.IsCreated) _rageSkillActiveData.Dispose();
            if (_dodgeSkillActiveData.IsCreated) _dodgeSkillActiveData.Dispose();
            if (_criticalHitSkillActiveData.IsCreated) _criticalHitSkillActiveData.Dispose();
            if (_branderExplodeSkillActiveData.IsCreated) _branderExplodeSkillActiveData.Dispose();
            if (_spearmanSkillActiveData.IsCreated) _spearmanSkillActiveData.Dispose();
            if (_cavalrySkillActiveData.IsCreated) _cavalrySkillActiveData.Dispose();
            if (_speedsSkillActiveData.IsCreated) _speedsSkillActiveData.Dispose();
            if (_horseDoseSkillActiveData.IsCreated) _horseDoseSkillActiveData.Dispose();
            if (_healthRegenSkillActiveData.IsCreated) _healthRegenSkillActiveData.Dispose();
            if (_explosiveArrowsSkillActiveData.IsCreated) _explosiveArrowsSkillActiveData.Dispose();
            if (_summonSkillActiveData.IsCreated) _summonSkillActiveData.Dispose();
            if (_enemyResurrectionSkillActiveData.IsCreated) _enemyResurrectionSkillActiveData.Dispose();
            if (_playerResurrectionSkillActiveData.IsCreated) _playerResurrectionSkillActiveData.Dispose();
            if (_kamikazeSkillActiveData.IsCreated) _kamikazeSkillActiveData.Dispose();
            if (_meteorCastSkillActiveData.IsCreated) _meteorCastSkillActiveData.Dispose();
            if (_cocoonSkillActiveData.IsCreated) _cocoonSkillActiveData.Dispose();
        }

        #endregion

        #endregion

        #region Utils

        /// <summary>
        /// Allocates one map with room for a single entry using the Persistent allocator. The map
        /// grows as entries are added, and its memory lives until Dispose.
        /// </summary>
        private static void InitializeSkillMap<T>(ref NativeParallelHashMap<int,T> map) where T : unmanaged
        {
            // A capacity of 1 keeps unused skill kinds small. Kinds with many units pay for growth
            // while conversion adds entries.
            map = new(1, Allocator.Persistent);
        }

        /// <summary>
        /// Registers a skill's starting parameters. It stores them in the initial map, also in the
        /// active map when enabledInitially is true, and then updates the header masks. The maps
        /// arrive by value, but they are handles, so Add writes into the container's own storage.
        /// </summary>
        private void AddSkillInitialWithData<T>(int objectId, NativeParallelHashMap<int, T> map, NativeParallelHashMap<int, T> activeMap, T skill,
            bool enabledInitially, UnitSkillType type) where T : unmanaged
        {
            // Add does not accept a key already present. Registering the same skill kind twice for
            // one objectId fails here rather than overwriting the first data.
            map.Add(objectId, skill);
            if (enabledInitially)
            {
                // A skill that starts enabled gets its active copy now. This matches what
                // ResetToInitial rebuilds later from the enabledByDefault bit set in the header.
                activeMap.Add(objectId, skill);
            }

            // Header bits are set after the data is stored, so the header never names a kind whose
            // initial entry was rejected by Add.
            AddSkillInitialWithoutData(objectId, enabledInitially, type);
        }

        /// <summary>
        /// Creates the header on first use and applies type to allSkillsForUnit. When
        /// enabledInitially is true it also applies type to enabledByDefault and
        /// currentlyEnabledSkills, so those two masks start out equal.
        /// </summary>
        private void AddSkillInitialWithoutData(int objectId, bool enabledInitially, UnitSkillType type)
        {
            // The first skill registered for an object starts from an empty header; later skills
            // find the existing entry and add their bits to it.
            if (!_skillsHeader.ContainsKey(objectId))
            {
                _skillsHeader.Add(objectId,new SkillsHeader());
            }
            
            // Read-modify-write: the indexer returns a copy of the header value, which is changed
            // locally and stored back below.
            var skill = _skillsHeader[objectId];
            
            UtilityMethods.SetBit(ref skill.allSkillsForUnit, type);
            if (enabledInitially)
            {
                UtilityMethods.SetBit(ref skill.enabledByDefault, type);
                UtilityMethods.SetBit(ref skill.currentlyEnabledSkills, type);
            }

            // Without this write-back none of the mask changes above would reach the map.
            _skillsHeader[objectId] = skill;
        }

        /// <summary>
        /// Overwrites the active entry if one is present and inserts one otherwise. Unlike Add, an
        /// existing key is not an error, and the header is not touched.
        /// </summary>
        private void AddSkillOverride<T>(int objectId, NativeParallelHashMap<int, T> map, T skill) where T : unmanaged
        {
            if (map.ContainsKey(objectId))
            {
                map[objectId] = skill;
                return;
            }

            map.Add(objectId, skill);
        }

        /// <summary>
        /// Plain indexer lookup, so a missing objectId is an error rather than a default value.
        /// Every public GetSkillData and GetSkillInitialData overload inherits this precondition.
        /// </summary>
        private T GetSkillData<T>(int objectId, NativeParallelHashMap<int, T> map) where T : unmanaged
        {
            var data = map[objectId];
            return data;
        }

        /// <summary>
        /// Rebuilds active state from defaults. All active maps are emptied, then for each header
        /// currentlyEnabledSkills is reset and EnableSkillFromDefault is called with
        /// enabledByDefault. Example: a unit registered with Rage enabled and Dodge disabled, which
        /// later had Dodge enabled, ends with only Rage in its active maps and current mask.
        /// </summary>
        private void ReinitializeActiveSkills()
        {
            // Clearing comes first because EnableSkillFromDefault uses TryAdd. Without it,
            // overridden or later-enabled active entries would survive the refill.
            ClearActiveSkillsMaps();
            // A Temp snapshot of keys and values, so writing headers back inside the loop does not
            // disturb the iteration.
            var headers = _skillsHeader.GetKeyValueArrays(Allocator.Temp);
            for (int i = 0; i < headers.Length; i++)
            {
                var skillId = headers.Keys[i];
                var value = headers.Values[i];
                // The current mask goes back to None before re-enabling. Otherwise bits enabled
                // after registration would stay set.
                value.currentlyEnabledSkills = UnitSkillType.None;
                // Written back before the call because EnableSkillFromDefault reads the header
                // from the map again and changes that stored value.
                _skillsHeader[skillId] = value;
                // Only kinds in enabledByDefault get active entries here. A kind registered as
                // disabled stays in allSkillsForUnit but has no active data after the reset.
                EnableSkillFromDefault(skillId, value.enabledByDefault);
            }
        }

        /// <summary>
        /// Only the active maps are cleared. Initial data and headers are kept so
        /// ReinitializeActiveSkills can copy from them again.
        /// </summary>
        private void ClearActiveSkillsMaps()
        {
            _splashSkillActiveData.Clear();
            _berserkSkillActiveData.Clear();
            _healerSkillActiveData.Clear();
            _massHealSkillActiveData.Clear();
            _arrowProtectionSkillActiveData.Clear();
            _magicalShellSkillActiveData.Clear();
            _lastStandSkillActiveData.Clear();
            _rageSkillActiveData.Clear();
            _dodgeSkillActiveData.Clear();
            _criticalHitSkillActiveData.Clear();
            _branderExplodeSkillActiveData.Clear();
            _spearmanSkillActiveData.Clear();
            _cavalrySkillActiveData.Clear();
            _speedsSkillActiveData.Clear();
            _horseDoseSkillActiveData.Clear();
            _healthRegenSkillActiveData.Clear();
            _explosiveArrowsSkillActiveData.Clear();
            _summonSkillActiveData.Clear();
            _enemyResurrectionSkillActiveData.Clear();
            _playerResurrectionSkillActiveData.Clear();
            _kamikazeSkillActiveData.Clear();
            _meteorCastSkillActiveData.Clear();
            _cocoonSkillActiveData.Clear();
        }

        #endregion
    }
}
