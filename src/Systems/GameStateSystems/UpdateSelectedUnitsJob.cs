/*
 * Builds a summary of the entities matched by the query passed to Run in two shared values: a
 * SelectedUnitsState and a SelectedSkillDataContainer. Run collects read-only type handles,
 * lookups and settings from GameState, then runs the job synchronously over the query. Execute is
 * called once per chunk: it copies both shared values into locals, folds every unit of the chunk
 * into them and writes them back, so results build up across chunks. For each unit it works out
 * effective speed, damage and attack rate, narrows the common skill mask, updates skill states and
 * sums disband prices. For each chunk it adds SelectedUnitGameState flags from the chunk's tags.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

using Components;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.Structs;
using static Components.Navigation;
using Components.RawComponents.ResearchComponents;
using Components.Skills;

using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems.GameStateSystems
{
    [BurstCompile]
    public struct UpdateSelectedUnitsJob : IJobEntityBatch
    {
        /// <summary>
        /// All handles are requested read-only in Run; for a component the chunk lacks,
        /// GetNativeArray returns an empty array, which is why the loop checks Length before
        /// indexing.
        /// </summary>
        [ReadOnly] private EntityTypeHandle _entityTypeHandle;
        [ReadOnly] private ComponentTypeHandle<Cold> _coldHandle;
        [ReadOnly] private ComponentTypeHandle<Enemy> _enemyTypeHandle;
        [ReadOnly] private ComponentTypeHandle<Caravan> _caravanTypeHandle;
        [ReadOnly] private ComponentTypeHandle<InHold> _inHoldTypeHandle;
        [ReadOnly] private ComponentTypeHandle<InPatrol> _inPatrolTypeHandle;
        [ReadOnly] private ComponentTypeHandle<Summoned> _summonedTypeHandle;
        [ReadOnly] private ComponentTypeHandle<ObjectId> _objectIdTypeHandler;
        [ReadOnly] private ComponentTypeHandle<UnitBase> _unitsTypeHandler;
        [ReadOnly] private ComponentTypeHandle<RangeUnit> _rangeUnitTypeHandle;
        [ReadOnly] private ComponentTypeHandle<PriceBase> _priceBaseTypeHandle;
        [ReadOnly] private ComponentTypeHandle<SiegeUnit> _siegeTypeHandle;
        [ReadOnly] private ComponentTypeHandle<InForceMove> _inForceMoveTypeHandle;
        [ReadOnly] private ComponentTypeHandle<UnitSizeBase> _unitSizeBaseTypeHandle;
        [ReadOnly] private ComponentTypeHandle<SkillsData> _skillsDataTypeHandle;
        [ReadOnly] private ComponentTypeHandle<PinataComponent> _pinataTypeHandle;
        [ReadOnly] private ComponentTypeHandle<InForceAttack> _inForceAttackTypeHandle;
        [ReadOnly] private ComponentTypeHandle<InAttackPoint> _inAttackPointTypeHandle;
        [ReadOnly] private ComponentTypeHandle<HealSkillData> _healSkillDataTypeHandle;
        [ReadOnly] private ComponentTypeHandle<RageSkillData> _rageSkillDataTypeHandle;
        [ReadOnly] private ComponentTypeHandle<UndeadDisabled> _undeadDisabledTypeHandle;
        [ReadOnly] private ComponentTypeHandle<UndeadCitizen> _undeadCitizenTypeHandle;
        [ReadOnly] private ComponentTypeHandle<InAttackInMove> _inAttackInMoveTypeHandle;
        [ReadOnly] private ComponentTypeHandle<BerserkSkillData> _berserkSkillDataTypeHandle;
        [ReadOnly] private ComponentTypeHandle<SpeedsSkillData> _speedsSkillDataTypeHandle;
        [ReadOnly] private ComponentTypeHandle<HorseDoseSkillData> _horseDoseSkillDataTypeHandle;
        [ReadOnly] private ComponentTypeHandle<MassHealSkillData> _massHealSkillDataTypeHandle;
        [ReadOnly] private ComponentTypeHandle<LastStandSkillData> _lastStandSkillDataTypeHandle;
        [ReadOnly] private ComponentTypeHandle<ProjectileDataBase> _projectileDataBaseTypeHandle;
        [ReadOnly] private ComponentTypeHandle<AgentBase> _navigationAgentTypeHandle;
        [ReadOnly] private ComponentTypeHandle<ResearchAffectedData> _researchAffectedDataTypeHandler;
        [ReadOnly] private ComponentTypeHandle<UnitSearchFilterState> _searchStateTypeHandle;
        [ReadOnly] private ComponentTypeHandle<BranderExplodeSkillData> _branderExplodeSkillDataTypeHandle;
        [ReadOnly] private ComponentTypeHandle<ExplosiveArrowsSkillData> _explosiveArrowsSkillDataTypeHandle;
        [ReadOnly] private ComponentTypeHandle<PlayerResurrectionSkillData> _playerResurrectionSkillDataTypeHandle;
        [ReadOnly] private ComponentTypeHandle<SummonSkillData> _summonSkillDataTypeHandle;
        [ReadOnly] private ComponentTypeHandle<CursedGroundSpreader> _cursedGroundSpreaderHandle;
        [ReadOnly] private ComponentTypeHandle<PlayerResurrector> _playerResurrectorHandle;
        [ReadOnly] private BufferTypeHandle<GhostCitizenReference> _ghostCitizenReferenceHandler;
        /// <summary>
        /// Random-access lookups keyed by the entity stored in ResearchAffectedData.affect; when
        /// present, they replace a unit's base data or navigation speed.
        /// </summary>
        [ReadOnly] private ComponentDataFromEntity<ResearchUnitAffectData> _researchUnitAffect;
        [ReadOnly] private ComponentDataFromEntity<ResearchNavigationAgentAffectData> _researchNavigationAgentAffect;

        /// <summary>
        /// Resolves, per ObjectId value, which skills are enabled and the configuration data of
        /// each skill.
        /// </summary>
        [ReadOnly] private SkillsContainer _skillsContainer;
        /// <summary>
        /// Used to read projectile data for a unit entity, from which the attack-point affect
        /// radius is taken.
        /// </summary>
        [ReadOnly] private ResearchAffectUtility<ResearchProjectileAffectData, ProjectileDataBase, ProjectileData> _projectileUtility;
        /// <summary>
        /// Multiplier applied to the speed of every unit in a chunk tagged Cold.
        /// </summary>
        [ReadOnly] private float _coldSpeedModifier;

        /// <summary>
        /// Shared output. Execute reads it at the start of each chunk and writes it back at the
        /// end, so later chunks see the values earlier chunks produced.
        /// </summary>
        private NativeReference<SelectedUnitsState> _unitsStateReference;
        /// <summary>
        /// Receives the configuration of skills found on the units (berserk, mass heal, rage,
        /// summon and others); the last unit with a given skill decides what is stored.
        /// </summary>
        private NativeReference<SelectedSkillDataContainer> _selectedSkillDataContainer;
        
        /// <summary>
        /// Set once the common skill mask can no longer be narrowed: either the first unit's mask
        /// lookup failed or an intersection came out empty. While it is set, no further mask work
        /// is done.
        /// </summary>
        private bool _clearSkillsMask;
        /// <summary>
        /// False until the first unit of the run has seeded the sameSelection speed, damage and
        /// rate. Execute never resets it, so within one Run it carries over from chunk to chunk.
        /// </summary>
        private bool _unitDataDefined;
        /// <summary>
        /// Mission faction. Undead missions price disbanding in allowance and spreader costs
        /// instead of people.
        /// </summary>
        private ScriptableObjectDefinitions.MissionConfiguration.GameFaction _faction;
        
        /// <summary>
        /// Runs the job synchronously on the calling thread through IJobEntityBatch.Run. The two
        /// job flags are not set in the initializer, so each call starts with both false.
        /// </summary>
        public static void Run(SystemBase system, EntityQuery query, NativeReference<SelectedUnitsState> stateReference, SkillsContainer skillsContainer)
        {
            var state = stateReference.Value;
            stateReference.Value = state;
            
            // Every handle and lookup is taken from the given system with the read-only flag.
            // Skill data container, cold modifier and faction come from GameState at call time.
            new UpdateSelectedUnitsJob()
            {
                // The entity handle is used only to pass each unit's entity to the projectile
                // research utility.
                _entityTypeHandle = system.GetEntityTypeHandle(),
                _coldHandle = system.GetComponentTypeHandle<Cold>(true),
                _enemyTypeHandle = system.GetComponentTypeHandle<Enemy>(true),
                _caravanTypeHandle = system.GetComponentTypeHandle<Caravan>(true),
                _inHoldTypeHandle = system.GetComponentTypeHandle<InHold>(true),
                _inPatrolTypeHandle = system.GetComponentTypeHandle<InPatrol>(true),
                _summonedTypeHandle = system.GetComponentTypeHandle<Summoned>(true),
                _objectIdTypeHandler = system.GetComponentTypeHandle<ObjectId>(true),
                _unitsTypeHandler = system.GetComponentTypeHandle<UnitBase>(true),
                _rangeUnitTypeHandle = system.GetComponentTypeHandle<RangeUnit>(true),
                _priceBaseTypeHandle = system.GetComponentTypeHandle<PriceBase>(true),
                _siegeTypeHandle = system.GetComponentTypeHandle<SiegeUnit>(true),
                _inForceMoveTypeHandle = system.GetComponentTypeHandle<InForceMove>(true),
                _unitSizeBaseTypeHandle = system.GetComponentTypeHandle<UnitSizeBase>(true),
                _skillsDataTypeHandle = system.GetComponentTypeHandle<SkillsData>(true),
                _pinataTypeHandle = system.GetComponentTypeHandle<PinataComponent>(true),
                _inForceAttackTypeHandle = system.GetComponentTypeHandle<InForceAttack>(true),
                _inAttackPointTypeHandle = system.GetComponentTypeHandle<InAttackPoint>(true),
                _healSkillDataTypeHandle = system.GetComponentTypeHandle<HealSkillData>(true),
                _rageSkillDataTypeHandle = system.GetComponentTypeHandle<RageSkillData>(true),
                _undeadDisabledTypeHandle = system.GetComponentTypeHandle<UndeadDisabled>(true),
                _undeadCitizenTypeHandle = system.GetComponentTypeHandle<UndeadCitizen>(true),
                _inAttackInMoveTypeHandle = system.GetComponentTypeHandle<InAttackInMove>(true),
                _berserkSkillDataTypeHandle = system.GetComponentTypeHandle<BerserkSkillData>(true),
                _speedsSkillDataTypeHandle = system.GetComponentTypeHandle<SpeedsSkillData>(true),
                _horseDoseSkillDataTypeHandle = system.GetComponentTypeHandle<HorseDoseSkillData>(true),
                _massHealSkillDataTypeHandle = system.GetComponentTypeHandle<MassHealSkillData>(true),
                _explosiveArrowsSkillDataTypeHandle = system.GetComponentTypeHandle<ExplosiveArrowsSkillData>(true),
                _playerResurrectionSkillDataTypeHandle = system.GetComponentTypeHandle<PlayerResurrectionSkillData>(true),
                _summonSkillDataTypeHandle = system.GetComponentTypeHandle<SummonSkillData>(true),
                _cursedGroundSpreaderHandle = system.GetComponentTypeHandle<CursedGroundSpreader>(true),
                _playerResurrectorHandle = system.GetComponentTypeHandle<PlayerResurrector>(true),
                _lastStandSkillDataTypeHandle = system.GetComponentTypeHandle<LastStandSkillData>(true),
                _projectileDataBaseTypeHandle = system.GetComponentTypeHandle<ProjectileDataBase>(true),
                _navigationAgentTypeHandle = system.GetComponentTypeHandle<AgentBase>(true),
                _researchAffectedDataTypeHandler = system.GetComponentTypeHandle<ResearchAffectedData>(true),
                _searchStateTypeHandle = system.GetComponentTypeHandle<UnitSearchFilterState>(true),
                _branderExplodeSkillDataTypeHandle = system.GetComponentTypeHandle<BranderExplodeSkillData>(true),
                _ghostCitizenReferenceHandler = system.GetBufferTypeHandle<GhostCitizenReference>(true),
                _researchUnitAffect = system.GetComponentDataFromEntity<ResearchUnitAffectData>(true),
                _researchNavigationAgentAffect = system.GetComponentDataFromEntity<ResearchNavigationAgentAffectData>(true),
            
                _unitsStateReference = stateReference,
                _skillsContainer = skillsContainer,
                _projectileUtility = ResearchAffectUtility<ResearchProjectileAffectData, ProjectileDataBase, ProjectileData>.Get(system),
                _selectedSkillDataContainer = GameState.SelectedSkillDataContainer,
                _coldSpeedModifier = GameState.Settings.globalSettings.data.speedModifierForCold,
                _faction = GameState.Settings.missionConfiguration.faction,

            }.Run(query);
        }

        /// <summary>
        /// Called once per chunk. chunkIndex 0 together with i 0 marks the unit that seeds the
        /// skill mask. Nothing here clears the incoming state, so all fields are combined with
        /// whatever earlier chunks or the caller left.
        /// </summary>
        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            // Local copies are modified throughout the loop and written back in the final three
            // statements. An early exit would drop this chunk's changes.
            var skillDataContainer = _selectedSkillDataContainer.Value;
            var state = _unitsStateReference.Value;
            // selectedSkillState is edited as its own copy and stored back into state just before
            // state is written, so the nested copy in state is not read again during the loop.
            var selectedSkillState = _unitsStateReference.Value.selectedSkillState;

            var entities = chunk.GetNativeArray(_entityTypeHandle);
            var objectArray = chunk.GetNativeArray(_objectIdTypeHandler);
            var unitArray = chunk.GetNativeArray(_unitsTypeHandler);
            var priceArray = chunk.GetNativeArray(_priceBaseTypeHandle);
            var rangeSearchArray = chunk.GetNativeArray(_searchStateTypeHandle);

            var healSkillArray = chunk.GetNativeArray(_healSkillDataTypeHandle);
            var berserkArray = chunk.GetNativeArray(_berserkSkillDataTypeHandle);
            var speedsArray = chunk.GetNativeArray(_speedsSkillDataTypeHandle);
            var branderExplosionDataArray = chunk.GetNativeArray(_branderExplodeSkillDataTypeHandle);
            var rageArray = chunk.GetNativeArray(_rageSkillDataTypeHandle);
            var lastStandArray = chunk.GetNativeArray(_lastStandSkillDataTypeHandle);
            
            var researchArray = chunk.GetNativeArray(_researchAffectedDataTypeHandler);
            var projectileArray = chunk.GetNativeArray(_projectileDataBaseTypeHandle);
            var agentArray = chunk.GetNativeArray(_navigationAgentTypeHandle);

            var horseDoseArray = chunk.GetNativeArray(_horseDoseSkillDataTypeHandle);
            var massHealArray = chunk.GetNativeArray(_massHealSkillDataTypeHandle);
            var explosiveArrowsArray = chunk.GetNativeArray(_explosiveArrowsSkillDataTypeHandle);
            var playerResArray = chunk.GetNativeArray(_playerResurrectionSkillDataTypeHandle);
            var summonArray = chunk.GetNativeArray(_summonSkillDataTypeHandle);
            var citizenReferences = chunk.GetBufferAccessor(_ghostCitizenReferenceHandler);
            var skillsDataArray = chunk.GetNativeArray(_skillsDataTypeHandle);
            var pinataArray = chunk.GetNativeArray(_pinataTypeHandle);
            var pointArray = chunk.GetNativeArray(_inAttackPointTypeHandle);
            
            // Chunk-level tags. They hold for every unit of the chunk and decide which per-unit
            // branches and final flags apply.
            var siege = chunk.Has(_siegeTypeHandle);
            var enemy = chunk.Has(_enemyTypeHandle);
            var caravan = chunk.Has(_caravanTypeHandle);
            var summoned = chunk.Has(_summonedTypeHandle);
            var hasCitizensReferences = chunk.Has(_ghostCitizenReferenceHandler);
            var range = chunk.Has(_rangeUnitTypeHandle);
            var pinata = chunk.Has(_pinataTypeHandle);
            var cold = chunk.Has(_coldHandle);
            // Only ever sets these flags to true, so one chunk with a spreader (or a disabled
            // spreader) is enough to keep them set.
            if (chunk.Has(_cursedGroundSpreaderHandle))
            {
                state.hasCursedGroundSpreader = true;
                if (chunk.Has(_undeadDisabledTypeHandle))
                {
                    state.cursedGroundSpreaderInactive = true;
                }
            }
            
            var sizeBaseArray = chunk.GetNativeArray(_unitSizeBaseTypeHandle);
            var lichArray = chunk.GetNativeArray(_playerResurrectorHandle);
            // Per-chunk accumulators for non-enemy units: x, y and z record Small, Middle and Big
            // tower sizes among range units, and w records that some unit has ShipAvailable.
            var searchBool = new bool4(false, false, false, false);
            // x becomes true if any unit's filter is not Defend, y if any is not DefendPriority.
            // They are turned into the HasNoNearestFilter and HasNoStrongestFilter flags after the
            // loop.
            var filterBool = new bool2(false, false);
            // Becomes true as soon as one non-caravan, non-enemy unit of the chunk has disbanding
            // enabled.
            bool hasDismiss = default;
            // A negative arrowProtectionValue (set to -1 below) means units disagree, so
            // arrow-protection checks are skipped for the rest of the run.
            bool checkDodgeChance = selectedSkillState.arrowProtectionValue >= 0f;
            // Holds the last qualifying unit's affect radius in this chunk. It stays 0 if none
            // qualifies, and it is written to state for every army chunk.
            float projectileAffectRadiusSelected = 0f;
            InAttackPoint pointSelected = default;
            
            // objectArray drives the loop, so every unit of the chunk must have ObjectId.
            for (var i = 0; i < objectArray.Length; i++)
            {
                // Each unit with PlayerResurrector overwrites the flag, so the last one processed
                // decides it.
                if (chunk.Has(_playerResurrectorHandle))
                {
                    state.selectedPlayerLichAutoConvert = lichArray[i].sendToConvert;
                }
                var objectId = objectArray[i];

                float unitSpeed = 0f;
                float damageValue = 0f;
                float rateValue = 0;
                // Auto-cast bits, used later to tell the Summon, PlayerResurrection and Heal
                // states whether their skill is being auto-cast. Units without SkillsData count as
                // auto-casting nothing.
                EnumsStorage.UnitSkillType autoSkillsFlags = skillsDataArray.Length > 0
                    ? skillsDataArray[i].autoCastSkillsState
                    : 0;

                if (agentArray.Length > 0)
                {
                    var agent = agentArray[i];
                    unitSpeed = agent.value.Value.speed;
                }
                // type keeps the speed before any skill, pinata or cold change (base, or
                // research-overridden). It is the fallback used when units' effective speeds
                // differ.
                var type = unitSpeed;
                // selectedUnitBaseData receives skill-independent data; baseData keeps the same
                // values as the fallback for damage and attack rate. Both stay default for
                // caravans.
                var selectedUnitBaseData = default(UnitBaseData);
                var baseData = selectedUnitBaseData;

                // Overwritten by each unit, so it ends as the raw agent speed of the last unit
                // processed.
                state.sameSelectionDefaultSpeed = unitSpeed;
                
                // Caravans skip base data entirely, so their damage and rate stay 0 unless a skill
                // or pinata bonus changes them.
                if (!caravan)
                {
                    var unitBase = unitArray[i];
                    selectedUnitBaseData = unitBase.value.Value;
                    state.sameSelectionDefaultBaseData = selectedUnitBaseData;
                    baseData = selectedUnitBaseData;

                    // Research can swap in other unit data and a different navigation speed. Each
                    // swap is applied only if the referenced affect entity has that component.
                    if (researchArray.Length > 0)
                    {
                        var affect = researchArray[i].affect;
                        if (_researchUnitAffect.HasComponent(affect))
                        {
                            selectedUnitBaseData = _researchUnitAffect[researchArray[i].affect].value;
                            baseData = selectedUnitBaseData;
                        }

                        if (_researchNavigationAgentAffect.HasComponent(affect))
                        {
                            unitSpeed = _researchNavigationAgentAffect[affect].value.speed;
                            type = unitSpeed;
                        }
                    }
                    
                    // Starting values for the skill multipliers below. Berserk, Rage and LastStand
                    // each recompute from these base values rather than from the current rate and
                    // damage.
                    damageValue = selectedUnitBaseData.damage;
                    rateValue = selectedUnitBaseData.attackRate;

                    
                    // Last unit with a projectile decides the spread.
                    if (projectileArray.Length > 0)
                    {
                        var projectile = projectileArray[i];
                        state.sameSelectionProjectileSpread = projectile.Value.Value.spread;
                    }

                    // Everything inside concerns the player's own units: ship availability, tower
                    // sizes, search filters, attack point, disband price and dismissal.
                    if (!enemy)
                    {
                        var size = sizeBaseArray[i];
                        
                        if (size.value.Value.ShipAvailable)
                        {
                            searchBool.w = true;
                        }
                        
                        // Last unit in the chunk decides the attack point that is later stored in
                        // sameInAttackPoint.
                        if (pointArray.Length > 0)
                        {
                            pointSelected = pointArray[i];
                        }

                        // Ballista units are left out of the affect radius even when they carry
                        // projectile data.
                        if (selectedUnitBaseData.type != EnumsStorage.UnitType.Ballista &&
                            _projectileUtility.HasBaseComponent(entities[i]))
                        {
                            projectileAffectRadiusSelected =
                                _projectileUtility.GetData(entities[i]).affectRadius;
                        }

                        // Once all four searchBool lanes are true, the tower-size check is
                        // skipped; a size outside the three cases sets nothing.
                        if (range && !math.all(searchBool))
                        {
                            switch (size.value.Value.UnitTowerSize)
                            {
                                case EnumsStorage.UnitTowerSize.Small:
                                    searchBool.x = true;
                                    break;
                                case EnumsStorage.UnitTowerSize.Middle:
                                    searchBool.y = true;
                                    break;
                                case EnumsStorage.UnitTowerSize.Big:
                                    searchBool.z = true;
                                    break;
                            }
                        }

                        // Skipped once both filter lanes are already true, since nothing more can
                        // change.
                        if (rangeSearchArray.Length > 0 && !math.all(filterBool))
                        {
                            var currentFilter = rangeSearchArray[i].currentFilter;
                            if (currentFilter != EnumsStorage.UnitSearchFilter.Defend)
                            {
                                filterBool.x = true;
                            }
                            if (currentFilter != EnumsStorage.UnitSearchFilter.DefendPriority)
                            {
                                filterBool.y = true;
                            }
                        }

                        // Summoned units add nothing to the disband price.
                        if (!summoned)
                        {
                            // Outside Undead missions, disbanding costs people. A unit whose
                            // people price is above 1 in a chunk holding GhostCitizenReference
                            // buffers adds its buffer length plus one. For example, price 3 with 2
                            // references adds 3. Any other unit adds 1.
                            if (!selectedUnitBaseData.disbandDisabled &&
                                _faction != ScriptableObjectDefinitions.MissionConfiguration.GameFaction.Undead)
                            {
                                if (priceArray[i].Value(false).peoplePrice > 1 & hasCitizensReferences)
                                {
                                  state.disbandPrice.peoplePrice += citizenReferences[i].Length + 1;
                                }
                                else
                                {
                                  state.disbandPrice.peoplePrice += 1;
                                }
                            }
                            else if (!selectedUnitBaseData.disbandDisabled &&
                                     _faction == ScriptableObjectDefinitions.MissionConfiguration.GameFaction.Undead)
                            {
                                // In Undead missions, each disbandable unit adds its full
                                // allowance and spreader prices.
                                state.disbandPrice.allowancePrice += priceArray[i].Value(false).allowancePrice;
                                state.disbandPrice.spreaderPrice += priceArray[i].Value(false).spreaderPrice;
                            }
                        }

                        // Overwritten by every non-enemy unit in Undead missions, so the last one
                        // decides.
                        if (_faction == ScriptableObjectDefinitions.MissionConfiguration.GameFaction.Undead)
                        {
                            state.sameSelectionAllowancePrice = priceArray[i].Value(false).allowancePrice;
                            state.sameSelectionSpreaderPrice = priceArray[i].Value(false).spreaderPrice;
                        }

                        if (!hasDismiss)
                        {
                            hasDismiss = !selectedUnitBaseData.disbandDisabled;
                        }
                    }
                }

                // The first unit of chunk 0 seeds the common skill mask. Later units intersect
                // with it. For example, Berserk|Speeds followed by Speeds|Rage leaves Speeds, and
                // a following unit with only Heal clears it to None.
                if (chunkIndex == 0 && i == 0)
                {
                    if (!_skillsContainer.GetEnabledSkillsMask(objectId.value, out selectedSkillState.skillsMask))
                    {
                        _clearSkillsMask = true;
                    }
                }
                else if(!_clearSkillsMask)
                {
                    // The lookup's return value is not checked here, so the out mask is used as
                    // returned.
                    _skillsContainer.GetEnabledSkillsMask(objectId.value, out var skillsMask);
                    // An empty intersection is final: the mask becomes None and _clearSkillsMask
                    // stops all later intersection.
                    if ((skillsMask & selectedSkillState.skillsMask) == 0)
                    {
                        selectedSkillState.skillsMask = EnumsStorage.UnitSkillType.None;
                        _clearSkillsMask = true;
                    }
                    else
                    {
                        selectedSkillState.skillsMask = skillsMask & selectedSkillState.skillsMask;
                    }
                }
                
                // For each active-state skill, the shared state is processed with this unit's
                // component array and index when the unit has the skill, and SetActiveState(false)
                // is called when it does not. The return value of ProcessActiveSkillState decides
                // whether multipliers apply.
                if (_skillsContainer.HasInEnabledSkills(objectId.value, EnumsStorage.UnitSkillType.Berserk))
                {
                    _skillsContainer.GetSkillData(objectId.value, out BerserkSkill berserkSkill);
                    skillDataContainer.berserkSkill = berserkSkill;
                    if (selectedSkillState.berserk.ProcessActiveSkillState(berserkArray, i, berserkSkill.cooldown, berserkSkill.duration))
                    {
                        // Speed multipliers compound across skills: base speed 4 with Berserk 1.5
                        // and Speeds 2 gives 12. Rate and damage are set from base each time, so
                        // the last active skill among Berserk, Rage and LastStand decides them.
                        rateValue = selectedUnitBaseData.attackRate * berserkSkill.attackSpeedMultiplier;
                        damageValue = selectedUnitBaseData.damage * berserkSkill.damageMultiplier;
                        unitSpeed *= berserkSkill.movementSpeedMultiplier;
                    }
                }
                else
                {
                    selectedSkillState.berserk.SetActiveState(false);
                }
                
                if (_skillsContainer.HasInEnabledSkills(objectId.value, EnumsStorage.UnitSkillType.HorseDose))
                {
                    _skillsContainer.GetSkillData(objectId.value, out HorseDoseSkill horseDoseSkill);
                    if (selectedSkillState.horseDose.ProcessActiveSkillState(horseDoseArray, i, horseDoseSkill.cooldown, horseDoseSkill.duration))
                    {
                        unitSpeed *= horseDoseSkill.speedMultiplier;
                    }
                }
                else
                {
                    selectedSkillState.horseDose.SetActiveState(false);
                }

                // Mass heal is processed with its cooldown and a constant true, and its
                // configuration is stored whenever some unit has the skill.
                if (_skillsContainer.HasInEnabledSkills(objectId.value, EnumsStorage.UnitSkillType.MassHeal))
                {
                    _skillsContainer.GetSkillData(objectId.value, out MassHealSkill massHealSkill);
                    skillDataContainer.massHealSkill = massHealSkill;
                    selectedSkillState.massHeal
                        .ProcessSkillState(massHealArray, i, massHealSkill.cooldown, true);
                }
                else
                {
                    selectedSkillState.massHeal.SetActiveState(false);
                }

                // The explosive arrows state is updated here, but nothing in this method reads its
                // return value.
                if (_skillsContainer.HasInEnabledSkills(objectId.value, EnumsStorage.UnitSkillType.ExplosiveArrows))
                {
                    _skillsContainer.GetSkillData(objectId.value, out ExplosiveArrowsSkill arrowsSkill);
                    selectedSkillState.explosiveArrows.ProcessActiveSkillState(explosiveArrowsArray, i,
                        arrowsSkill.cooldown, arrowsSkill.duration);
                }
                else
                {
                    selectedSkillState.explosiveArrows.SetActiveState(false);
                }
                
                if (_skillsContainer.HasInEnabledSkills(objectId.value, EnumsStorage.UnitSkillType.Speeds))
                {
                    _skillsContainer.GetSkillData(objectId.value, out SpeedsSkill speedSkill);
                    if (selectedSkillState.speeds.ProcessActiveSkillState(speedsArray, i, speedSkill.cooldown, speedSkill.duration))
                    {
                        unitSpeed *= speedSkill.movementSpeedMultiplier;
                    }
                }
                else
                {
                    selectedSkillState.speeds.SetActiveState(false);
                }
                
                if (_skillsContainer.HasInEnabledSkills(objectId.value, EnumsStorage.UnitSkillType.Rage))
                {
                    _skillsContainer.GetSkillData(objectId.value, out RageSkill rageSkill);
                    skillDataContainer.rageSkill = rageSkill;
                    if (selectedSkillState.rage.ProcessActiveSkillState(rageArray, i, rageSkill.cooldown, rageSkill.duration))
                    {
                        // Replaces any Berserk rate instead of stacking: base 1 with Berserk 1.5
                        // and Rage 2 ends as 2.
                        rateValue = selectedUnitBaseData.attackRate * rageSkill.attackSpeedMultiplier;
                    }
                }
                else
                {
                    selectedSkillState.rage.SetActiveState(false);
                }

                if (_skillsContainer.HasInEnabledSkills(objectId.value, EnumsStorage.UnitSkillType.LastStand))
                {
                    _skillsContainer.GetSkillData(objectId.value, out LastStandSkill lastStandSkill);
                    // LastStand is processed with its duration rather than a cooldown. When true,
                    // it overrides rate and damage from base and multiplies the speed built up so
                    // far.
                    if (selectedSkillState.lastStand.ProcessSkillState(lastStandArray, i, lastStandSkill.duration, true))
                    {
                        rateValue = selectedUnitBaseData.attackRate * lastStandSkill.attackSpeedMultiplier;
                        unitSpeed *= lastStandSkill.movementSpeedMultiplier;
                        damageValue = selectedUnitBaseData.damage * lastStandSkill.damageMultiplier;
                    }
                }
                else
                {
                    selectedSkillState.lastStand.SetActiveState(false);
                }

                // The branderExplode state is processed with timeToExplode as its time value.
                if (_skillsContainer.HasInEnabledSkills(objectId.value, EnumsStorage.UnitSkillType.BranderExplosion))
                {
                    _skillsContainer.GetSkillData(objectId.value, out BranderExplodeSkill
                        branderExplodeSkill);
                    selectedSkillState.branderExplode.ProcessSkillState(branderExplosionDataArray, i,
                        branderExplodeSkill.timeToExplode, true);
                    skillDataContainer.branderExplodeSkill = branderExplodeSkill;
                }
                else
                {
                    selectedSkillState.branderExplode.SetActiveState(false);
                }

                // allSummonAroundTarget and allSummonRandomInCircle are only cleared here, never
                // set. One unit with the other mode, or without Summon, clears the flag for the
                // rest of the run.
                if (_skillsContainer.HasInEnabledSkills(objectId.value, EnumsStorage.UnitSkillType.Summon))
                {
                    _skillsContainer.GetSkillData(objectId.value, out SummonSkill summonSkill);
                    if (summonSkill.mode == SummonSkill.SummonMode.AroundTarget)
                    {
                        selectedSkillState.allSummonRandomInCircle = false;
                    }

                    if (summonSkill.mode == SummonSkill.SummonMode.RandomInCircle)
                    {
                        selectedSkillState.allSummonAroundTarget = false;
                    }

                    skillDataContainer.summonSkill = summonSkill;
                    // Auto-cast units pass false as the last argument, the same pattern as
                    // PlayerResurrection and Heal below.
                    var isOn = (autoSkillsFlags & EnumsStorage.UnitSkillType.Summon) != 0;
                    selectedSkillState.playerSummon
                        .ProcessSkillState(summonArray, i, summonSkill.cooldown, !isOn);
                }
                else
                {
                    selectedSkillState.allSummonAroundTarget = false;
                    selectedSkillState.allSummonRandomInCircle = false;
                }

                // Unlike the skills above, PlayerResurrection and Heal have no else branch, so
                // units without them leave the existing state as it is.
                if (_skillsContainer.HasInEnabledSkills(objectId.value, EnumsStorage.UnitSkillType.PlayerResurrection))
                {
                    _skillsContainer.GetSkillData(objectId.value,
                        out PlayerResurrectionSkill playerResurrectionSkill);
                    skillDataContainer.playerResurrectionSkill = playerResurrectionSkill;
                    var isOn = (autoSkillsFlags & EnumsStorage.UnitSkillType.PlayerResurrection) != 0;
                    selectedSkillState.playerResurrection
                        .ProcessSkillState(playerResArray, i, playerResurrectionSkill.cooldown, !isOn);
                }

                if (_skillsContainer.HasInEnabledSkills(objectId.value, EnumsStorage.UnitSkillType.Heal))
                {
                    _skillsContainer.GetSkillData(objectId.value, out HealerSkill healSkill);
                    skillDataContainer.healerSkill = healSkill;
                    var isOn = (autoSkillsFlags & EnumsStorage.UnitSkillType.Heal) != 0;
                    selectedSkillState.heal.ProcessSkillState(healSkillArray, i, healSkill.cooldown, !isOn);
                }
                
                // The dodge value is the skill's chance, multiplied by LastStand's dodge
                // multiplier when LastStand is active. It ends as the value of the last unit that
                // has Dodge.
                if (_skillsContainer.HasInEnabledSkills(objectId.value, EnumsStorage.UnitSkillType.Dodge))
                {
                    _skillsContainer.GetSkillData(objectId.value, out DodgeSkill dodgeSkill);
                    var addDodgeValue = dodgeSkill.dodgeChance;
                    // Processes the lastStand state a second time for the same unit, using the
                    // same arguments as the earlier LastStand block.
                    if (_skillsContainer.HasInEnabledSkills(objectId.value, EnumsStorage.UnitSkillType.LastStand))
                    {
                        _skillsContainer.GetSkillData(objectId.value, out LastStandSkill lastStandSkill);
                        if (selectedSkillState.lastStand.ProcessSkillState(lastStandArray, i, lastStandSkill.duration, true))
                        {
                            addDodgeValue *= lastStandSkill.dodgeChanceMultiplier;
                        }
                    }

                    if (state.sameSelectionDodgeValue != addDodgeValue)
                    {
                        state.sameSelectionDodgeValue = addDodgeValue;
                    }
                }
                
                // Critical, CavalryAttack, MagicalShell and Kamikaze each store the value of the
                // last unit that has the skill.
                if (_skillsContainer.HasInEnabledSkills(objectId.value, EnumsStorage.UnitSkillType.Critical))
                {
                    _skillsContainer.GetSkillData(objectId.value, out CriticalHitSkill criticalHitSkill);
                    if (state.sameSelectionCriticalValue != criticalHitSkill.criticalHitChance)
                    {
                        state.sameSelectionCriticalValue = criticalHitSkill.criticalHitChance;
                    }
                }
                
                if (_skillsContainer.HasInEnabledSkills(objectId.value, EnumsStorage.UnitSkillType.CavalryAttack))
                {
                    _skillsContainer.GetSkillData(objectId.value, out CavalrySkill cavalrySkill);
                    if (state.sameSelectionCavalryMultiplierValue != cavalrySkill.damageMultiplier)
                    {
                        state.sameSelectionCavalryMultiplierValue = cavalrySkill.damageMultiplier;
                    }
                }
                
                if (_skillsContainer.HasInEnabledSkills(objectId.value, EnumsStorage.UnitSkillType.MagicalShell))
                {
                    _skillsContainer.GetSkillData(objectId.value, out MagicalShellSkill magicalShellSkill);
                    if (state.sameSelectionMagicShallValue != magicalShellSkill.takenDamageMultiplier)
                    {
                        state.sameSelectionMagicShallValue = magicalShellSkill.takenDamageMultiplier;
                    }
                }
                
                if (_skillsContainer.HasInEnabledSkills(objectId.value, EnumsStorage.UnitSkillType.Kamikaze))
                {
                    _skillsContainer.GetSkillData(objectId.value, out KamikazeSkill kamikazeSkill);
                    state.sameSelectionKamikazeExplosionDamage = kamikazeSkill.damage;
                    state.sameSelectionKamikazeExplosionRadius = kamikazeSkill.radius;
                }
                
                // Arrow protection keeps one shared multiplier. A value near zero counts as unset
                // and takes this unit's multiplier. A different multiplier sets -1, which disables
                // checkDodgeChance here and, through the stored state, in later chunks too.
                if (checkDodgeChance && _skillsContainer.HasInEnabledSkills(objectId.value, EnumsStorage.UnitSkillType.ArrowsProtection))
                {
                    _skillsContainer.GetSkillData(objectId.value, out ArrowProtectionSkill dodgeArrowsSkill);
                    if (math.abs(selectedSkillState.arrowProtectionValue) <= float.Epsilon)
                    {
                        selectedSkillState.arrowProtectionValue = dodgeArrowsSkill.takenDamageMultiplier;
                    }
                    else if (UtilityMethods.IsDifferent(selectedSkillState.arrowProtectionValue, dodgeArrowsSkill.takenDamageMultiplier))
                    {
                        checkDodgeChance = false;
                        selectedSkillState.arrowProtectionValue = -1f;
                    }
                }

                // Pinata bonuses are added after the skill multipliers: speed 4 times 2 plus 1
                // gives 9, and damage gains x the same way.
                if (pinata)
                {
                    PinataComponent property = pinataArray[i];
                    damageValue += property.increaseValues.x;
                    unitSpeed += property.increaseValues.y;
                }

                // Cold scales the speed after every other change. hasNoCold becomes true if any
                // chunk has units without Cold.
                if (cold)
                {
                    unitSpeed *= _coldSpeedModifier;
                }
                else
                {
                    state.hasNoCold = true;
                }
                
                // The first unit of the whole run stores its effective speed, damage and rate and
                // skips the comparisons below.
                if (!_unitDataDefined)
                {
                    _unitDataDefined = true;
                    state.sameSelectionBaseData = selectedUnitBaseData;
                    state.sameSelectionSpeed = unitSpeed;
                    state.sameSelectionBaseData.damage = damageValue;
                    state.sameSelectionBaseData.attackRate = rateValue;
                    continue;
                }
                
                // On a mismatch the stored value falls back to this unit's pre-skill value, not
                // the effective one. For example, stored 6 and this unit at a plain 4 leaves 4.
                // Later units compare against whatever value was stored last.
                if (state.sameSelectionSpeed != unitSpeed)
                {
                    state.sameSelectionSpeed = type;
                }

                if (state.sameSelectionBaseData.damage != damageValue)
                {
                    state.sameSelectionBaseData.damage = baseData.damage;
                }

                if (state.sameSelectionBaseData.attackRate != rateValue)
                {
                    state.sameSelectionBaseData.attackRate = baseData.attackRate;
                }
            }

            // Flags are added only for the player's army chunks. Caravan and enemy chunks leave
            // state.state untouched.
            if (!caravan && !enemy)
            {
                state.state.Add(EnumsStorage.SelectedUnitGameState.HasArmyUnit);

                // Set when at least one unit's filter is not Defend (x) or not DefendPriority (y),
                // respectively.
                if (filterBool.x)
                {
                    state.state.Add(EnumsStorage.SelectedUnitGameState.HasNoNearestFilter);
                }
                
                if (filterBool.y)
                {
                    state.state.Add(EnumsStorage.SelectedUnitGameState.HasNoStrongestFilter);
                }

                // Tower-size lanes are set only for range units; ShipAvailable for any non-enemy
                // unit.
                if (searchBool.x)
                {
                    state.state.Add(EnumsStorage.SelectedUnitGameState.HasSmall);
                }
                
                if (searchBool.y)
                {
                    state.state.Add(EnumsStorage.SelectedUnitGameState.HasMiddle);
                }
                
                if (searchBool.z)
                {
                    state.state.Add(EnumsStorage.SelectedUnitGameState.HasBig);
                }
                
                if (searchBool.w)
                {
                    state.state.Add(EnumsStorage.SelectedUnitGameState.ShipAvailable);
                }
                
                if (hasDismiss)
                {
                    state.state.Add(EnumsStorage.SelectedUnitGameState.AvailableDismiss);
                }
                
                // The chunk's last attack point is stored only when the chunk has InAttackPoint;
                // otherwise HasNoPointAttack is added.
                if (pointArray.Length <= 0)
                {
                    state.state.Add(EnumsStorage.SelectedUnitGameState.HasNoPointAttack);
                }
                else
                {
                    state.sameInAttackPoint = pointSelected;
                }

                // Written for every army chunk, so the last army chunk processed decides it, even
                // when its value is 0.
                state.sameAttackInPointAffectRadius = projectileAffectRadiusSelected;
                
                if (siege)
                {
                    state.state.Add(EnumsStorage.SelectedUnitGameState.HasSiegeUnits);
                }

                // These four flags are added when the chunk lacks the tag, so they mean that at
                // least one army unit is not in that mode.
                if (!chunk.Has(_inAttackInMoveTypeHandle))
                {
                    state.state.Add(EnumsStorage.SelectedUnitGameState.HasNoInAttack);
                }
                
                if (!chunk.Has(_inHoldTypeHandle))
                {
                    state.state.Add(EnumsStorage.SelectedUnitGameState.HasNoInHold);
                }
                
                if (!chunk.Has(_inPatrolTypeHandle))
                {
                    state.state.Add(EnumsStorage.SelectedUnitGameState.HasNoInPatrol);
                }
                
                if (!chunk.Has(_inForceMoveTypeHandle))
                {
                    state.state.Add(EnumsStorage.SelectedUnitGameState.HasNoInForceMove);
                }
                
                // Added when the chunk's units carry UndeadCitizen.
                if (chunk.Has(_undeadCitizenTypeHandle))
                {
                    state.state.Add(EnumsStorage.SelectedUnitGameState.HasZombies);
                }
            }

            // Writes the local copies back; later chunks and the caller see the combined result
            // only after these assignments.
            state.selectedSkillState = selectedSkillState;
            _unitsStateReference.Value = state;
            _selectedSkillDataContainer.Value = skillDataContainer;
        }
    }
    
}
