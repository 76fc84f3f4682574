/*
 * Drives melee combat each simulation frame. A spatial search map is rebuilt from unit and citizen
 * positions and building bounds, then a parallel job walks every melee unit, advances its attack
 * countdown and animation, and records damage through command-buffer entities. Each unit's swing
 * lives in AttackCooldown: a value below the attack rate means a swing is under way and counts
 * down by the frame time, and reaching zero or below refills it to the attack rate. Damage lands
 * on the one frame the countdown crosses the apply delay. It hits either the fight target or, for
 * splash units, every opposing unit or building inside a circle found through the spatial map.
 * Each hit is a negative value scaled by an armor-versus-weapon table and by attacker and target
 * skill multipliers, then written as a HealthChangeRequest entity.
 */
using Components;
using static Components.Navigation;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.RawComponents.ResearchComponents;
using Components.Skills;
using Components.SingletonComponents;
using Components.Structs;
using Systems.ComponentSystemGroups;
using ResearchMap = Unity.Collections.NativeParallelHashMap<int, Unity.Entities.Entity>;
using Unity.Burst;
using Unity.Entities;
using Unity.Jobs;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;

namespace Systems.FightSystems
{
    [UpdateInGroup(typeof(FightGroup))]
    [UpdateAfter(typeof(AttackSearchSystem))]
    public partial class DealMeleeDamageSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Burst-compiled job run per batch of melee-unit entities. ScheduleParallel fills every
        /// field. Deferred changes go through the parallel command buffer, using the batch index as
        /// the sort key.
        /// </summary>
        [BurstCompile]
        internal struct DealMeleeDamageJob : IJobEntityBatch
        {
            #region ComponentTypeHandles

            /// <summary>
            /// Writable per-chunk handles: facing, attack countdown and the two animation
            /// properties are edited in place for the unit being processed.
            /// </summary>
            private ComponentTypeHandle<Rotation> _rotationHandleRW;
            private ComponentTypeHandle<AttackCooldown> _attackCooldownHandleRW;
            private ComponentTypeHandle<MmAnimationPropertyTime> _mmAnimationPropertyTimeHandleRW;
            private ComponentTypeHandle<MmAnimationPropertyType> _mmAnimationPropertyTypeHandleRW;
            /// <summary>
            /// Records every deferred change: health requests, attack audio tasks, hit-effect
            /// instances and cavalry flag resets.
            /// </summary>
            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;

            /// <summary>
            /// Read-only handles for the unit's own chunk; Enemy, InFight, InCast and SkillsData
            /// are only tested for presence per chunk.
            /// </summary>
            [ReadOnly] private EntityTypeHandle _entityTypeHandleRO;
            [ReadOnly] private ComponentTypeHandle<Enemy> _enemyHandleRO;
            [ReadOnly] private ComponentTypeHandle<InFight> _inFightHandleRO;
            [ReadOnly] private ComponentTypeHandle<InCast> _inCastHandleRO;
            [ReadOnly] private ComponentTypeHandle<SkillsData> _skillsDataHandleRO;
            [ReadOnly] private ComponentTypeHandle<FightTarget> _fightTargetHandleRO;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;
            [ReadOnly] private ComponentTypeHandle<LocalToWorld> _localToWorldHandleRO;
            [ReadOnly] private ComponentTypeHandle<RageSkillData> _rageSkillDataHandleRO;
            [ReadOnly] private ComponentTypeHandle<PinataComponent> _pinataComponentHandleRO;
            [ReadOnly] private ComponentTypeHandle<CavalrySkillData> _cavalrySkillDataHandleRO;
            [ReadOnly] private ComponentTypeHandle<BerserkSkillData> _berserkSkillDataHandleRO;
            [ReadOnly] private ComponentTypeHandle<LastStandSkillData> _lastStandSkillDataHandleRO;
            [ReadOnly] private ComponentTypeHandle<AgentStatus> _navigationAgentStatusHandleRO;

            #endregion

            #region ComponentDataFromEntities

            /// <summary>
            /// Random-access lookups on other entities, used for fight targets and splash victims
            /// rather than the unit being processed.
            /// </summary>
            [ReadOnly] private ComponentDataFromEntity<LastStandSkillData> _lastStandSkillDataDataRO;
            [ReadOnly] private ComponentDataFromEntity<BerserkSkillData> _berserkSkillDataDataRO;
            [ReadOnly] private ComponentDataFromEntity<UnitSizeBase> _unitSizeBaseDataRO;
            [ReadOnly] private ComponentDataFromEntity<BuildingBase> _buildingBaseDataRO;
            [ReadOnly] private ComponentDataFromEntity<LocalToWorld> _localToWorldDataRO;
            [ReadOnly] private ComponentDataFromEntity<CavalryUnit> _cavalryUnitDataRO;
            [ReadOnly] private ComponentDataFromEntity<Translation> _translationDataRO;
            [ReadOnly] private ComponentDataFromEntity<ArmorData> _armorDataDataRO;
            [ReadOnly] private ComponentDataFromEntity<SkillsData> _skillsDataDataRO;
            [ReadOnly] private ComponentDataFromEntity<GateState> _gateStateDataRO;
            [ReadOnly] private ComponentDataFromEntity<Enemy> _enemyDataRO;

            #endregion

            /// <summary>
            /// Yields navigation and unit stats with research effects applied for a given entity;
            /// BatchIterator.Next reads both for each unit.
            /// </summary>
            [ReadOnly] private ResearchAffectUtility<ResearchNavigationAgentAffectData, Components.Navigation.AgentBase,
                NavigationAgentBaseData>
                _navigationAffectUtilityRO;
            [ReadOnly] private ResearchAffectUtility<ResearchUnitAffectData, UnitBase, UnitBaseData>
                _unitAffectUtilityRO;
            /// <summary>
            /// Maps a hit-effect id from UnitBaseData to the prefab entity that SpawnHitEffect
            /// instantiates.
            /// </summary>
            [ReadOnly] private ResearchMap _prefabsMap;
            /// <summary>
            /// Filled by the system earlier in the same update. The job only iterates it, with each
            /// worker using its own iteration slot selected by _nativeThreadIndex.
            /// </summary>
            [ReadOnly] private Utility.SpatialSearchMap _unitedSpatialMap;
            [ReadOnly] private UnitFightState.Accessor _unitFightStateAccessor;
            [ReadOnly] private Utility.SkillsUtility _skillsUtility;
            /// <summary>
            /// Armor-versus-weapon damage factors, indexed through GetArmorWeaponMatrixIndex.
            /// </summary>
            [ReadOnly] private NativeArray<float> _armorWeaponMatrix;

            [ReadOnly] private EntityArchetype _changeRequestArchetype;
            /// <summary>
            /// Session time, stamped into animation time and into the hit effect's ShaderStartTime.
            /// </summary>
            [ReadOnly] private float _elapsedTime;
            /// <summary>
            /// Frame time: subtracted from the attack countdown, used as the rotation step, and a
            /// value of zero suppresses attack audio.
            /// </summary>
            [ReadOnly] private float _deltaTime;

            /// <summary>
            /// Set by the job system to the worker's index, so parallel spatial-map iteration state
            /// stays per thread.
            /// </summary>
            [NativeSetThreadIndex] private int _nativeThreadIndex;

            /// <summary>
            /// Random source for crit and dodge rolls. Execute takes one reference per batch and
            /// passes it through every helper.
            /// </summary>
            private ThreadRandom _random;

            /// <summary>
            /// Reads singletons and shared containers on the main thread, fills every job field and
            /// schedules over query. The skills container's read dependency is merged in before
            /// scheduling so the job waits for its writers. The returned handle is then registered
            /// as a reader so later writers wait for this job.
            /// </summary>
            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, JobHandle dependency,
                EntityCommandBuffer.ParallelWriter changeBufferParallel, EntityArchetype changeRequestArchetype,
                Utility.SpatialSearchMap unitedSpatialMap)
            {
                float elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;
                ResearchMap researchReverseMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap;
                float deltaTime = system.Time.DeltaTime;
                NativeArray<float> armorWeaponMatrix =
                    system.GetSingleton<CurrentSettingsSingleton>().globalSettings.data.armorWeaponMatrixNative;
                UnitFightState.Accessor unitFightStateAccessor =
                    UnitFightState.Accessor.InitializeAccessor(system, true);
               
                var skillsContainer = Utility.SharedNativeContainersUtility.GetContainer<Utility.SkillsContainer, SkillsContainerSingleton>(system);
                var skillsUtility =  Utility.SkillsUtility.InitializeRead(system, skillsContainer);
                dependency = Utility.SharedNativeContainersUtility.GetReadDependency<SkillsContainerSingleton>(system, dependency);

                dependency = new DealMeleeDamageJob
                {
                    _rotationHandleRW = system.GetComponentTypeHandle<Rotation>(false),
                    _attackCooldownHandleRW = system.GetComponentTypeHandle<AttackCooldown>(false),
                    _mmAnimationPropertyTimeHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyTime>(false),
                    _mmAnimationPropertyTypeHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyType>(false),
                    _changeBufferParallel = changeBufferParallel,
                    _entityTypeHandleRO = system.GetEntityTypeHandle(),
                    _enemyHandleRO = system.GetComponentTypeHandle<Enemy>(true),
                    _inFightHandleRO = system.GetComponentTypeHandle<InFight>(true),
                    _inCastHandleRO = system.GetComponentTypeHandle<InCast>(true),
                    _skillsDataHandleRO = system.GetComponentTypeHandle<SkillsData>(true),
                    _fightTargetHandleRO = system.GetComponentTypeHandle<FightTarget>(true),
                    _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                    _localToWorldHandleRO = system.GetComponentTypeHandle<LocalToWorld>(true),
                    _rageSkillDataHandleRO = system.GetComponentTypeHandle<RageSkillData>(true),
                    _pinataComponentHandleRO = system.GetComponentTypeHandle<PinataComponent>(true),
                    _cavalrySkillDataHandleRO = system.GetComponentTypeHandle<CavalrySkillData>(true),
                    _berserkSkillDataHandleRO = system.GetComponentTypeHandle<BerserkSkillData>(true),
                    _lastStandSkillDataHandleRO = system.GetComponentTypeHandle<LastStandSkillData>(true),
                    _navigationAgentStatusHandleRO = system.GetComponentTypeHandle<AgentStatus>(true),
                    _lastStandSkillDataDataRO = system.GetComponentDataFromEntity<LastStandSkillData>(true),
                    _berserkSkillDataDataRO = system.GetComponentDataFromEntity<BerserkSkillData>(true),
                    _unitSizeBaseDataRO = system.GetComponentDataFromEntity<UnitSizeBase>(true),
                    _buildingBaseDataRO = system.GetComponentDataFromEntity<BuildingBase>(true),
                    _localToWorldDataRO = system.GetComponentDataFromEntity<LocalToWorld>(true),
                    _cavalryUnitDataRO = system.GetComponentDataFromEntity<CavalryUnit>(true),
                    _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
                    _armorDataDataRO = system.GetComponentDataFromEntity<ArmorData>(true),
                    _skillsDataDataRO = system.GetComponentDataFromEntity<SkillsData>(true),
                    _gateStateDataRO = system.GetComponentDataFromEntity<GateState>(true),
                    _enemyDataRO = system.GetComponentDataFromEntity<Enemy>(true),
                    _navigationAffectUtilityRO = ResearchAffectUtility<ResearchNavigationAgentAffectData, Components.Navigation.AgentBase, NavigationAgentBaseData>.Get(system),
                    _unitAffectUtilityRO = ResearchAffectUtility<ResearchUnitAffectData, UnitBase, UnitBaseData>.Get(system),
                    _prefabsMap = researchReverseMap,
                    _unitedSpatialMap = unitedSpatialMap,
                    _unitFightStateAccessor = unitFightStateAccessor,
                    _skillsUtility = skillsUtility,
                    _armorWeaponMatrix = armorWeaponMatrix,
                    _changeRequestArchetype = changeRequestArchetype,
                    _elapsedTime = elapsedTime,
                    _deltaTime = deltaTime,
                    _random = system.GetSingleton<ThreadRandomSingleton>().Random
                }.ScheduleParallel(query, dependency);
                
                // Without this registration, a later writer to the skills container could run
                // while this job still reads it.
                Utility.SharedNativeContainersUtility.AddReadDependency<SkillsContainerSingleton>(system, dependency);
                return dependency;
            }

            /// <summary>
            /// Walks the entities of one batch; BatchIterator.Next refreshes per-unit stats and
            /// attack flags before each ProcessUnit call.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                BatchIterator iterator = new BatchIterator(ref this, batchInChunk, batchIndex);
                ref Unity.Mathematics.Random rnd = ref _random.GetRandomRef();
                while (iterator.Next(ref this)) ProcessUnit(ref iterator, ref rnd);
            }

            /// <summary>
            /// Order matters. Units out of fight are wound down and left first, and units mid state
            /// switch are left with their countdown untouched. Only then is an attack started or
            /// continued. ResetAttackCooldown runs last so a countdown that ran out this frame is
            /// refilled to the attack rate.
            /// </summary>
            private void ProcessUnit(ref BatchIterator iterator, ref Unity.Mathematics.Random rnd)
            {
                if (FightStateInvalid(ref iterator)) return;
                if (_unitFightStateAccessor.StateSwitchInProgress(iterator.Entity)) return;

                if (iterator.AttackStarted)
                    ProcessStartedAttack(ref iterator, ref rnd);
                else
                    ProcessAttackStart(ref iterator);
            
                ResetAttackCooldown(ref iterator);
            }

            /// <summary>
            /// Returns true for every unit not in fight, after winding it down. A running swing
            /// keeps counting down until it ends, then the countdown is refilled and the unit goes
            /// to Idle1 unless casting. Without a swing, Idle1 is set only when
            /// CheckUnitReadyForIdleState agrees. Units in fight return false untouched.
            /// </summary>
            private bool FightStateInvalid(ref BatchIterator iterator)
            {
                if (iterator.InFight) return false;
                
                if (iterator.AttackStarted)
                {
                    ReduceAttackCooldown(ref iterator);

                    // The swing is still running, so the animation is left as it is until the
                    // countdown runs out.
                    if (iterator.AttackCooldownRW.Value.value > 0) return true;

                    ResetAttackCooldown(ref iterator);

                    // A casting unit keeps its current animation type.
                    if (iterator.IsInCast) return true;

                    SetAnimationType(ref iterator, Utility.EnumsStorage.AnimationType.Idle1);
                }
                else
                {
                    if (CheckUnitReadyForIdleState(ref iterator))
                        SetAnimationType(ref iterator, Utility.EnumsStorage.AnimationType.Idle1);
                }

                return true;
            }

            /// <summary>
            /// Continues a swing: the countdown drops by one frame, and damage is dealt only on the
            /// crossing frame flagged by DealDamage. The unit turns toward its target while that
            /// target is still valid. Splash damage does not need a valid target, since it hits by
            /// area around the attacker.
            /// </summary>
            private void ProcessStartedAttack(ref BatchIterator iterator, ref Unity.Mathematics.Random rnd)
            {
                SetAttackCooldown(ref iterator, iterator.ReducedCooldown);

                bool targetActual = !FightTargetInvalid(ref iterator);

                if (iterator.DealDamage)
                {
                    if(iterator.IsSplashAttack)
                        DoSplashAttack(ref iterator, ref rnd);
                    else if(targetActual)
                        DoStraightAttack(ref iterator, ref rnd);
                }
                
                if(targetActual)
                    ProcessRotationToTarget(ref iterator, iterator.FightTargetRO.Value.Target);

                // Called on every swing frame; it spawns only on the damage frame and only for
                // units that have a hit effect.
                SpawnHitEffect(ref iterator);
            }

            /// <summary>
            /// Hits every opposing unit or building that overlaps a circle of splashRadius, centred
            /// on splashOffset transformed by the attacker's LocalToWorld. The crit roll and the
            /// other attacker modifiers are computed once and shared by all victims of this swing.
            /// </summary>
            private void DoSplashAttack(ref BatchIterator iterator, ref Unity.Mathematics.Random rnd)
            {
                CalculateDifferentAttackModifiers(ref iterator, ref rnd, out var criticalHitDamageModifier, out var berserkDamageModifier,
                    out var cavalryDamageModifier, out var spearmanDamageModifier, out var lastStandDamageModifier);
                
                _skillsUtility.GetSkillData(iterator.Entity, out SplashSkill splashSkill);

                // The offset is carried into world XZ, so the splash centre moves and turns with
                // the attacker.
                float2 splashWorldPosition = UtilityMethods.FastMulXZ(iterator.LocalToWorldRO.Value.Value, splashSkill.splashOffset);

                Utility.SpatialSearchMap spatialMap = _unitedSpatialMap;
                // The map search is only a broad pass with splashRadius; the precise overlap tests
                // below decide the actual hits.
                spatialMap.BeginIterateParallel(
                    splashWorldPosition,
                    splashSkill.splashRadius, 0, _nativeThreadIndex);

                int highRangeStuckCounter = 1;
                // Ensures a building reported more than once by the search is tested and damaged
                // at most once per swing.
                var processedBuildings = new NativeParallelHashMap<Entity, bool>(1, Allocator.Temp);

                while (true)
                {
                    bool hasMore =  spatialMap.IterateParallel(out var isHighRangeEntity,
                        out var isHighRange, _nativeThreadIndex);
                    
                    if (isHighRange && highRangeStuckCounter > 0)
                        highRangeStuckCounter--;

                    // IterateParallel returns false once the search is exhausted; no entity is
                    // read after that.
                    if (!hasMore) break;
                        
                    Entity target = spatialMap.GetCurrentEntityParallel(_nativeThreadIndex);
                    
                    // High-range entries are passed over; only plain entries are treated as
                    // candidate victims.
                    if(isHighRangeEntity) continue;
                    if(target == Entity.Null) continue;
                    if(processedBuildings.ContainsKey(target)) continue;
                    // Entities without Translation are skipped, the same rule FightTargetInvalid
                    // uses for a fight target.
                    if(!_translationDataRO.HasComponent(target)) continue;

                    bool targetIsEnemy = _enemyDataRO.HasComponent(target);
                    // Only the opposite faction is hit: enemies damage non-enemies, and
                    // non-enemies damage enemies.
                    if(iterator.IsEnemy && targetIsEnemy) continue;
                    if(!iterator.IsEnemy && !targetIsEnemy) continue;
                    
                    // Units are treated as circles of their UnitSizeBase radius. Any overlap with
                    // the splash circle counts, even when the unit's centre lies outside it.
                    if (_unitSizeBaseDataRO.HasComponent(target))
                    {
                        float3 targetPosition = _translationDataRO[target].Value;
                        float2 targetXZPosition = targetPosition.xz;
                        UnitSizeBase unitSizeData = _unitSizeBaseDataRO[target];
                        
                        if(!UtilityMethods.CircleCircleIntersections(targetXZPosition, unitSizeData.value.Value.radius, 
                                splashWorldPosition, splashSkill.splashRadius))
                            continue;
                        
                        float armorDamageModifier = CalculateArmorDamageModifier(ref iterator, target);
                        
                        float unitBaseDamage = iterator.UnitBaseDataRO.damage;
                            
                        if (iterator.PinataComponentRO.Has)
                            unitBaseDamage += iterator.PinataComponentRO.Value.increaseValues.x;

                        // Same formula as a straight attack, except the cavalry charge multiplier
                        // is not applied. Example: base 10 with pinata bonus 2, armor factor 0.5,
                        // crit 2 and other factors 1 gives (10 + 2) × 0.5 × 2 = 12, stored as -12.
                        float value = -unitBaseDamage * armorDamageModifier * criticalHitDamageModifier
                                      * berserkDamageModifier * lastStandDamageModifier
                                      * (_cavalryUnitDataRO.HasComponent(target) ? spearmanDamageModifier : 1);

                        // Only berserk taken-damage scaling is applied to splash hits; no Dodge or
                        // Speeds roll is made.
                        ModifyDamageByDefendSkills(ref rnd,ref value,target, Utility.EnumsStorage.UnitSkillType.Berserk);
                        
                        ApplyDamage(ref iterator, value, target);
                    }
                    else if (_buildingBaseDataRO.HasComponent(target))
                    {
                        // Marked before the overlap test, so a building that misses is not
                        // rechecked later in the same search either.
                        processedBuildings.Add(target, false);

                        var targetBuildingWorldMinSizeIncludeModel = _buildingBaseDataRO[target].currentMapWorldBounds;

                        //by intersect circle with rect
                        if(!UtilityMethods.CircleIntersectRect(targetBuildingWorldMinSizeIncludeModel, splashWorldPosition, splashSkill.splashRadius))
                            continue;

                        float armorDamageModifier = CalculateArmorDamageModifier(ref iterator, target);

                        // Buildings take only base damage, armor and crit. The pinata bonus and
                        // the berserk, last-stand and spearman factors are left out.
                        float value = -iterator.UnitBaseDataRO.damage * armorDamageModifier * criticalHitDamageModifier;
                        ApplyDamage(ref iterator, value, target);
                    }
                }
            }

            /// <summary>
            /// Damages the single fight target; ProcessStartedAttack calls this only after
            /// FightTargetInvalid has passed.
            /// </summary>
            private void DoStraightAttack(ref BatchIterator iterator, ref Unity.Mathematics.Random rnd)
            {
                CalculateDifferentAttackModifiers(ref iterator, ref rnd, out var criticalHitDamageModifier, out var berserkDamageModifier,
                    out var cavalryDamageModifier, out var spearmanDamageModifier, out var lastStandDamageModifier);

                var fightTarget = iterator.FightTargetRO.Value.Target;
                float armorDamageModifier = CalculateArmorDamageModifier(ref iterator, fightTarget);

                float unitBaseDamage = iterator.UnitBaseDataRO.damage;
                            
                if (iterator.PinataComponentRO.Has)
                    unitBaseDamage += iterator.PinataComponentRO.Value.increaseValues.x;

                // The cavalry charge bonus is dropped when the target has SpearmanBonus enabled,
                // and the spearman bonus applies only against CavalryUnit targets. Example: base
                // 10, armor 1, crit 1 and cavalry 1.5 against a non-spearman gives -15; the same
                // hit on a spearman gives -10.
                float value = -unitBaseDamage * armorDamageModifier * criticalHitDamageModifier
                              * berserkDamageModifier * lastStandDamageModifier * 
                              (_skillsUtility.HasEnabledSkill(fightTarget, Utility.EnumsStorage.UnitSkillType.SpearmanBonus) ? 1 : cavalryDamageModifier) 
                              * (_cavalryUnitDataRO.HasComponent(fightTarget) ? spearmanDamageModifier : 1);
                
                // Berserk taken-damage scaling is applied first, then separate Dodge and Speeds
                // rolls, either of which can zero the hit.
                ModifyDamageByDefendSkills(ref rnd,ref value,fightTarget,Utility.EnumsStorage.UnitSkillType.Dodge | Utility.EnumsStorage.UnitSkillType.Berserk | Utility.EnumsStorage.UnitSkillType.Speeds);
                
                ApplyDamage(ref iterator, value, iterator.FightTargetRO.Value.Target);
            }

            /// <summary>
            /// Turns a negative damage value into a new HealthChangeRequest entity aimed at target.
            /// The attacker's XZ position is cast to int2, truncating toward zero, and passed as
            /// the source. Zero damage, such as a dodged hit, creates nothing.
            /// </summary>
            private void ApplyDamage(ref BatchIterator iterator, float damage, Entity target)
            {
                if (damage == 0) return;
                
                Entity entity = _changeBufferParallel.CreateEntity(iterator.BatchIndex, _changeRequestArchetype);
                _changeBufferParallel.SetComponent(
                    iterator.BatchIndex, 
                    entity, 
                    HealthChangeRequest.ApplyFromSource(
                        damage, 
                        target, 
                        Components.RawComponents.HealthRequestFlags.Own | Components.RawComponents.HealthRequestFlags.Alter,
                        new int2(iterator.TranslationRO.Value.Value.xz)));
            }

            /// <summary>
            /// Applies the target's own defensive skills, limited to those whose bits are in
            /// typeMask. Targets without SkillsData come back unchanged.
            /// </summary>
            private void ModifyDamageByDefendSkills(ref Unity.Mathematics.Random rnd,  ref float damage,Entity target,Utility.EnumsStorage.UnitSkillType typeMask)
            {
                if(!_skillsDataDataRO.HasComponent(target)) return;
                
                // IsAllBitSet checks that the Berserk bit is present in the mask; the same check
                // gates Dodge and Speeds below.
                if (UtilityMethods.IsAllBitSet(typeMask, Utility.EnumsStorage.UnitSkillType.Berserk))
                {
                    if (_berserkSkillDataDataRO.HasComponent(target))
                    {
                        if (_berserkSkillDataDataRO[target].IsInActiveState())
                        {
                            _skillsUtility.GetSkillData(target, out BerserkSkill berserkSkill);
                            damage *= berserkSkill.takenDamageMultiplier;
                        }
                    }
                }

                if (UtilityMethods.IsAllBitSet(typeMask, Utility.EnumsStorage.UnitSkillType.Dodge))
                {
                    if (_skillsUtility.HasEnabledSkill(target, Utility.EnumsStorage.UnitSkillType.Dodge))
                    {
                        _skillsUtility.GetSkillData(target, out DodgeSkill dodgeSkill);
                        var dodgeChance = dodgeSkill.dodgeChance;
                        if(_lastStandSkillDataDataRO.HasComponent(target)) 
                        { 
                            _skillsUtility.GetSkillData(target, out LastStandSkill lastStandSkill);
                            dodgeChance *= lastStandSkill.dodgeChanceMultiplier;
                        }
                        // dodgeChance is a percentage, and NextInt(0, 100) yields 0 to 99. A
                        // chance of 20 with a last-stand multiplier of 1.5 becomes 30, which
                        // zeroes the damage on 30 of the 100 outcomes.
                        damage = rnd.NextInt(0, 100) < dodgeChance ? 0 : damage;
                    }
                }

                if (UtilityMethods.IsAllBitSet(typeMask, Utility.EnumsStorage.UnitSkillType.Speeds))
                {
                    if (_skillsUtility.HasEnabledSkill(target, Utility.EnumsStorage.UnitSkillType.Speeds))
                    {
                        _skillsUtility.GetSkillData(target, out SpeedsSkill speedsSkill);
                        var dodgeChance = speedsSkill.dodgeChance;
                        if(_lastStandSkillDataDataRO.HasComponent(target)) 
                        { 
                            _skillsUtility.GetSkillData(target, out LastStandSkill lastStandSkill);
                            dodgeChance *= lastStandSkill.dodgeChanceMultiplier;
                        }
                        // Rolled independently of Dodge, so a target with both skills gets two
                        // chances to avoid the same hit.
                        damage = rnd.NextInt(0, 100) < dodgeChance ? 0 : damage;
                    }
                }
            }

            /// <summary>
            /// Looks up the damage factor for the target's armor against the attacker's weapon;
            /// targets without ArmorData count as NoArmor.
            /// </summary>
            private float CalculateArmorDamageModifier(ref BatchIterator iterator, Entity target)
            {
                var targetArmor = (_armorDataDataRO.HasComponent(target))
                    ? _armorDataDataRO[target].type
                    : Utility.EnumsStorage.ArmorType.NoArmor;
                var attackerWeapon = iterator.UnitBaseDataRO.weaponType;

                return _armorWeaponMatrix[UtilityMethods.GetArmorWeaponMatrixIndex(targetArmor, attackerWeapon)];
            }

            /// <summary>
            /// Returns attacker-side multipliers, each defaulting to 1 so that absent skills leave
            /// the damage unchanged. Nothing beyond the defaults is computed on a non-damage frame
            /// or for chunks without SkillsData.
            /// </summary>
            private void CalculateDifferentAttackModifiers(
                ref BatchIterator iterator,
                ref Unity.Mathematics.Random rnd, 
                out float criticalHitDamageModifier,
                out float berserkDamageModifier,
                out float cavalryDamageModifier,
                out float spearmanDamageModifier,
                out float lastStandDamageModifier)
            {
                criticalHitDamageModifier = 1;
                berserkDamageModifier = 1;
                cavalryDamageModifier = 1;
                spearmanDamageModifier = 1;
                lastStandDamageModifier = 1;
                
                if (!iterator.DealDamage || !iterator.PossiblyHaveAnySkill) return;
                
                if (iterator.CavalrySkillDataRO.Has)
                {
                    if (iterator.CavalrySkillDataRO.Value.cavalryAttackStarted)
                    {
                        _skillsUtility.GetSkillData(iterator.Entity, out CavalrySkill cavalrySkill);
                        cavalryDamageModifier = cavalrySkill.damageMultiplier;
                    }

                    // Whenever the component is present, the cavalry flag is cleared through the
                    // command buffer, so a charge bonus counts for one damaging hit. The reset
                    // takes effect when the buffer is played back, not within this job.
                    _changeBufferParallel.SetComponent(iterator.BatchIndex, iterator.Entity, new CavalrySkillData(false));
                }

                if (iterator.BerserkSkillDataRO.Has)
                {
                    if (iterator.BerserkSkillDataRO.Value.IsInActiveState())
                    {
                        _skillsUtility.GetSkillData(iterator.Entity, out BerserkSkill berserkSkill);
                        berserkDamageModifier = berserkSkill.damageMultiplier;
                    }
                }
                
                // Unlike berserk, last stand has no active-state check: having the component is
                // enough.
                if (iterator.LastStandSkillDataRO.Has)
                {
                    _skillsUtility.GetSkillData(iterator.Entity, out LastStandSkill lastStandSkill);
                    lastStandDamageModifier = lastStandSkill.damageMultiplier;
                }


                if (_skillsUtility.HasEnabledSkill(iterator.Entity, Utility.EnumsStorage.UnitSkillType.Critical))
                {
                    _skillsUtility.GetSkillData(iterator.Entity, out CriticalHitSkill critSkill);
                    // Crit chance is a percentage rolled once per attack. A chance of 25 succeeds
                    // on NextInt results 0 to 24, and a miss leaves the modifier at 1.
                    criticalHitDamageModifier = rnd.NextInt(0, 100) < critSkill.criticalHitChance ? critSkill.criticalHitModifier : 1;
                }

                if (_skillsUtility.HasEnabledSkill(iterator.Entity, Utility.EnumsStorage.UnitSkillType.SpearmanBonus))
                {
                    _skillsUtility.GetSkillData(iterator.Entity, out SpearmanSkill spearmanSkill);
                    spearmanDamageModifier = spearmanSkill.damageMultiplier ;
                }
            }

            /// <summary>
            /// Begins a new swing only when a valid target exists. It queues an attack sound,
            /// switches the animation to Action1, and moves the countdown below the attack rate so
            /// AttackStarted becomes true next frame. Example: with attackRate 1 and deltaTime 0.1,
            /// a countdown of 1 becomes 0.9.
            /// </summary>
            private void ProcessAttackStart(ref BatchIterator iterator)
            {
                if (FightTargetInvalid(ref iterator))
                    return;

                // A zero frame time skips the sound request.
                if (_deltaTime > 0)
                    _changeBufferParallel.AddComponent<UnitActionAudioTask>(iterator.BatchIndex, iterator.Entity);

                // Animation time restarts only when the type actually changes to Action1.
                if (SetAnimationType(ref iterator, Utility.EnumsStorage.AnimationType.Action1))
                    SetAnimationTime(ref iterator);

                SetAttackCooldown(ref iterator, iterator.ReducedCooldown);
            }

            /// <summary>
            /// A target counts as gone when the chunk has no FightTarget, the reference is null, or
            /// the entity no longer has Translation.
            /// </summary>
            private bool FightTargetInvalid(ref BatchIterator iterator)
            {
                return !iterator.FightTargetRO.Has
                       || iterator.FightTargetRO.Value.Target == Entity.Null
                       || !_translationDataRO.HasComponent(iterator.FightTargetRO.Value.Target);
            }
#region Methods

            /// <summary>
            /// <para>Not playing the attack animation</para>
            /// <para>Not in process of state changing</para>
            /// <para>Not casting</para>
            /// <para>Agent path request finished or invalid, and the agent is standing</para>
            /// </summary>
            private bool CheckUnitReadyForIdleState(ref BatchIterator iterator)
            {
                if (iterator.MmAnimationPropertyTypeRW.Value.Value != (int)Utility.EnumsStorage.AnimationType.Action1 &&
                    !_unitFightStateAccessor.StateSwitchInProgress(iterator.Entity) && !iterator.IsInCast)
                {
                    // Only the default status or Invalid can allow idle; any other path status
                    // keeps the unit out of idle whatever Standing says.
                    if (iterator.NavigationAgentStatusRO.Value.CurrentStatus == default(Utility.EnumsStorage.PathRequestStatus)
                        || iterator.NavigationAgentStatusRO.Value.CurrentStatus == Utility.EnumsStorage.PathRequestStatus.Invalid)
                        return iterator.NavigationAgentStatusRO.Value.Standing;
                }

                return false;
            }
            #endregion

            /// <summary>
            /// Turns the unit in the XZ plane toward target, or toward the nearer side of an open
            /// gate. Within 1 degree it leaves the rotation alone and returns true. Otherwise it
            /// passes deltaTime times the agent's rotationSpeed and the measured angle to
            /// RotateTowards, then returns false.
            /// </summary>
            private bool ProcessRotationToTarget(ref BatchIterator iterator, Entity target)
            {
                float3 targetPosition = _translationDataRO[target].Value;

                CalculateGatesTargetPosition(ref iterator, ref targetPosition);
                
                float2 directionXZ = targetPosition.xz - iterator.TranslationRO.Value.Value.xz;
                // Y is zeroed so the unit only yaws; LookRotationSafe falls back to identity if
                // the direction is zero.
                quaternion targetRotation = quaternion.LookRotationSafe(new float3(directionXZ.x, 0, directionXZ.y),
                    math.up());

                var rotation = iterator.RotationRW.Value;
                float angle = rotation.Value.Angle(targetRotation);
                
                if (math.degrees(angle) <= 1f)
                    return true;

                rotation.Value = rotation.Value.RotateTowards(targetRotation, _deltaTime*iterator.NavigationAgentBaseDataRO.rotationSpeed, angle);
                iterator.RotationRW.Value = rotation;

                return false;
            }

            /// <summary>
            /// For an open gate that is also a building, the target point becomes whichever of two
            /// points, 5 units to either side along the gate's right axis, is closer. Example: a
            /// gate at (0,0) with right axis (1,0) and a unit at (3,2) gives sides (5,0) and
            /// (-5,0). Squared distances are 8 and 68, so (5,0) is chosen.
            /// </summary>
            private void CalculateGatesTargetPosition(ref BatchIterator iterator, ref float3 targetPosition)
            {
                Entity target = iterator.FightTargetRO.Value.Target;
                if (!_gateStateDataRO.HasComponent(target) || !_gateStateDataRO[target].opened ||
                    !_buildingBaseDataRO.HasComponent(target))
                    return;

                float2 selfPosition = iterator.TranslationRO.Value.Value.xz;
                float2 gateRightPosition = _translationDataRO[target].Value.xz +
                                           _localToWorldDataRO[target].Right.xz * 5;
                float2 gateLeftPosition = _translationDataRO[target].Value.xz +
                                          _localToWorldDataRO[target].Right.xz * -5;

                
                // On equal distances the right-hand point wins.
                if (math.distancesq(gateLeftPosition, selfPosition) <
                    math.distancesq(gateRightPosition, selfPosition))
                {
                    targetPosition.xz = gateLeftPosition;
                    return;
                }

                targetPosition.xz = gateRightPosition;
            }

            /// <summary>
            /// Instantiates the hit-effect prefab once per damaging swing. Its position is
            /// hitEffectOffset, converted by ToF3 with 0.1f, transformed by the attacker's
            /// LocalToWorld. It copies the attacker's rotation and is stamped with the current
            /// session time as ShaderStartTime.
            /// </summary>
            private void SpawnHitEffect(ref BatchIterator iterator)
            {
                if (!iterator.DealDamage || iterator.UnitBaseDataRO.hitEffect <= 0) return;

                // Ids of zero or below mean no effect and never reach this lookup.
                Entity prefab = _prefabsMap[iterator.UnitBaseDataRO.hitEffect];
                Entity instance = _changeBufferParallel.Instantiate(iterator.BatchIndex, prefab);
                float3 position = math.mul(iterator.LocalToWorldRO.Value.Value,
                    new float4(Utility.Extensions.ToF3(iterator.UnitBaseDataRO.hitEffectOffset, 0.1f), 1)).xyz;
                _changeBufferParallel.SetComponent(iterator.BatchIndex, instance, new Translation
                {
                    Value = position
                });
                _changeBufferParallel.SetComponent(iterator.BatchIndex, instance,
                    new Rotation {Value = iterator.LocalToWorldRO.Value.Rotation});
                _changeBufferParallel.AddComponent(iterator.BatchIndex, instance, new ShaderStartTime(_elapsedTime));
            }

            #region Attack timer methods

            /// <summary>
            /// Refills a spent countdown (zero or below) to the full attack rate and restarts
            /// animation time; a positive countdown is left alone. After a refill, AttackStarted
            /// stays false until ProcessAttackStart lowers the countdown again.
            /// </summary>
            private void ResetAttackCooldown(ref BatchIterator iterator)
            {
                if (iterator.AttackCooldownRW.Value.value > 0) return;

                SetAttackCooldown(ref iterator, iterator.UnitBaseDataRO.attackRate);
                SetAnimationTime(ref iterator);
            }

            /// <summary>
            /// Returns true only when the type changed, so callers restart animation time only on a
            /// real switch.
            /// </summary>
            private bool SetAnimationType(ref BatchIterator iterator, Utility.EnumsStorage.AnimationType typeToSet)
            {
                MmAnimationPropertyType p = iterator.MmAnimationPropertyTypeRW.Value;
                if(p.Value == (int)typeToSet)
                    return false;
                p.Value = (int)typeToSet;
                iterator.MmAnimationPropertyTypeRW.Value = p;
                return true;
            }

            private void SetAnimationTime(ref BatchIterator iterator)
            {
                MmAnimationPropertyTime l = iterator.MmAnimationPropertyTimeRW.Value;
                l.Value = _elapsedTime;
                iterator.MmAnimationPropertyTimeRW.Value = l;
            }

            /// <summary>
            /// Can push the value below zero; ResetAttackCooldown treats anything at or below zero
            /// as finished.
            /// </summary>
            private void ReduceAttackCooldown(ref BatchIterator iterator)
            {
                AttackCooldown cooldown = iterator.AttackCooldownRW.Value;
                cooldown.value -= _deltaTime;
                iterator.AttackCooldownRW.Value = cooldown;
            }

            private void SetAttackCooldown(ref BatchIterator iterator, float valueToSet)
            {
                AttackCooldown cooldown = iterator.AttackCooldownRW.Value;
                cooldown.value = valueToSet;
                iterator.AttackCooldownRW.Value = cooldown;
            }

            #endregion

            /// <summary>
            /// Per-batch cursor that builds chunk accessors once and, on each Next, recomputes the
            /// current unit's stats and attack-phase flags. The RO and RW suffixes mirror the
            /// handles they wrap.
            /// </summary>
            private struct BatchIterator
            {
                /// <summary>
                /// Countdown value after this frame's step, computed in Next.
                /// </summary>
                public float ReducedCooldown;
                public bool AttackStarted;
                /// <summary>
                /// True only on the frame the countdown crosses applyDelay.
                /// </summary>
                public bool DealDamage;
                public bool IsSplashAttack;
                /// <summary>
                /// Chunk-level flags from component presence; they hold for every entity in the
                /// batch.
                /// </summary>
                public readonly bool PossiblyHaveAnySkill;
                public readonly bool InFight;
                public readonly bool IsInCast;
                public readonly bool IsEnemy;
                /// <summary>
                /// Per-unit copy with research effects and skill speed multipliers applied; editing
                /// it never changes component data.
                /// </summary>
                public UnitBaseData UnitBaseDataRO;
                public NavigationAgentBaseData NavigationAgentBaseDataRO;
                public readonly Utility.ChunkEntity Entity;
                public Utility.ChunkComponent<FightTarget> FightTargetRO;
                public Utility.ChunkComponent<Translation> TranslationRO;
                public Utility.ChunkComponent<LocalToWorld> LocalToWorldRO;
                public Utility.ChunkComponent<RageSkillData> RageSkillDataRO;
                public Utility.ChunkComponent<PinataComponent> PinataComponentRO;
                public Utility.ChunkComponent<CavalrySkillData> CavalrySkillDataRO;
                public Utility.ChunkComponent<BerserkSkillData> BerserkSkillDataRO;
                public Utility.ChunkComponent<LastStandSkillData> LastStandSkillDataRO;
                public Utility.ChunkComponent<AgentStatus> NavigationAgentStatusRO;
                public Utility.ChunkComponent<Rotation> RotationRW;
                public Utility.ChunkComponent<AttackCooldown> AttackCooldownRW;
                public Utility.ChunkComponent<MmAnimationPropertyTime> MmAnimationPropertyTimeRW;
                public Utility.ChunkComponent<MmAnimationPropertyType> MmAnimationPropertyTypeRW;

                private Utility.ChunkBatch _batch;

                public int BatchIndex => _batch.BatchIndex;

                public BatchIterator(ref DealMeleeDamageJob job, ArchetypeChunk batchInChunk, int batchIndex)
                {
                    _batch = new Utility.ChunkBatch(batchInChunk, batchIndex);
                    Entity = new Utility.ChunkEntity(_batch, job._entityTypeHandleRO);
                    FightTargetRO = new Utility.ChunkComponent<FightTarget>(_batch, job._fightTargetHandleRO);
                    TranslationRO = new Utility.ChunkComponent<Translation>(_batch, job._translationHandleRO);
                    LocalToWorldRO = new Utility.ChunkComponent<LocalToWorld>(_batch, job._localToWorldHandleRO);
                    RageSkillDataRO = new Utility.ChunkComponent<RageSkillData>(_batch, job._rageSkillDataHandleRO);
                    PinataComponentRO = new Utility.ChunkComponent<PinataComponent>(_batch, job._pinataComponentHandleRO);
                    CavalrySkillDataRO = new Utility.ChunkComponent<CavalrySkillData>(_batch, job._cavalrySkillDataHandleRO);
                    BerserkSkillDataRO = new Utility.ChunkComponent<BerserkSkillData>(_batch, job._berserkSkillDataHandleRO);
                    LastStandSkillDataRO = new Utility.ChunkComponent<LastStandSkillData>(_batch, job._lastStandSkillDataHandleRO);
                    NavigationAgentStatusRO = new Utility.ChunkComponent<AgentStatus>(_batch , job._navigationAgentStatusHandleRO);
                    RotationRW = new Utility.ChunkComponent<Rotation>(_batch, job._rotationHandleRW);
                    AttackCooldownRW = new Utility.ChunkComponent<AttackCooldown>(_batch, job._attackCooldownHandleRW);
                    MmAnimationPropertyTimeRW = new Utility.ChunkComponent<MmAnimationPropertyTime>(_batch, job._mmAnimationPropertyTimeHandleRW);
                    MmAnimationPropertyTypeRW = new Utility.ChunkComponent<MmAnimationPropertyType>(_batch, job._mmAnimationPropertyTypeHandleRW);
                    // Tag presence is a chunk property, so these flags are set once here rather
                    // than per entity.
                    InFight = batchInChunk.Has(job._inFightHandleRO);
                    IsEnemy = batchInChunk.Has(job._enemyHandleRO);
                    IsInCast = batchInChunk.Has(job._inCastHandleRO);
                    PossiblyHaveAnySkill = batchInChunk.Has(job._skillsDataHandleRO);
                    // Replaced by Next for each entity before any use.
                    UnitBaseDataRO = default(UnitBaseData);
                    NavigationAgentBaseDataRO = default(NavigationAgentBaseData);


                    ReducedCooldown = 0;
                    AttackStarted = false;
                    DealDamage = false;
                    IsSplashAttack = false;
                }


                /// <summary>
                /// Advances to the next entity and derives its data, returning false when the batch
                /// is exhausted. Skill multipliers stack by product: attackRate 1.2 with active
                /// rage 0.5 and active berserk 0.5 becomes 0.3. applyDelay shrinks by the same
                /// factor, so the hit keeps its place within the swing.
                /// </summary>
                public bool Next(ref DealMeleeDamageJob job)
                {
                    if (!_batch.Next()) return false;

                    UnitBaseDataRO = job._unitAffectUtilityRO.GetData(Entity.Value);

                    if (PossiblyHaveAnySkill)
                    {
                        if (RageSkillDataRO.Has)
                        {
                            if (RageSkillDataRO.Value.IsInActiveState())
                            {
                                job._skillsUtility.GetSkillData(Entity, out RageSkill rageSkill);

                                UnitBaseDataRO.attackRate *= rageSkill.attackSpeedMultiplier;
                                UnitBaseDataRO.applyDelay *= rageSkill.attackSpeedMultiplier;
                            }
                        }

                        // Last stand scales attack speed whenever the component is present, with
                        // no active-state check.
                        if (LastStandSkillDataRO.Has)
                        {
                            job._skillsUtility.GetSkillData(Entity, out LastStandSkill lastStandSkill);

                            UnitBaseDataRO.attackRate *= lastStandSkill.attackSpeedMultiplier;
                            UnitBaseDataRO.applyDelay *= lastStandSkill.attackSpeedMultiplier;

                        
                        }
                        
                        if (BerserkSkillDataRO.Has)
                        {
                            if (BerserkSkillDataRO.Value.IsInActiveState())
                            {
                                job._skillsUtility.GetSkillData(Entity, out BerserkSkill berserkSkill);
                                
                                UnitBaseDataRO.attackRate *= berserkSkill.attackSpeedMultiplier;
                                UnitBaseDataRO.applyDelay *= berserkSkill.attackSpeedMultiplier;
                            }
                        }

                        // Set only for chunks with SkillsData; elsewhere it keeps the false from
                        // the constructor.
                        IsSplashAttack = job._skillsUtility.HasEnabledSkill(Entity, Utility.EnumsStorage.UnitSkillType.Splash);
                    }

                    NavigationAgentBaseDataRO = job._navigationAffectUtilityRO.GetData(Entity.Value);

                    // A swing is under way while IsMeleeAttackStarted is false and the countdown
                    // sits below the attack rate.
                    AttackStarted = !AttackCooldownRW.Value.IsMeleeAttackStarted &&
                                    AttackCooldownRW.Value.value < UnitBaseDataRO.attackRate;

                    // When IsMeleeAttackStarted is set, the next value is measured from the full
                    // attack rate instead of the stored countdown.
                    if (AttackCooldownRW.Value.IsMeleeAttackStarted)
                        ReducedCooldown = UnitBaseDataRO.attackRate - job._deltaTime;
                    else
                        ReducedCooldown = AttackCooldownRW.Value.value - job._deltaTime;

                    // Example: with applyDelay 0.45 and deltaTime 0.1, a countdown of 0.5 steps to
                    // 0.4, crossing 0.45, so this frame deals damage. The next frame starts at
                    // 0.4, already below applyDelay, so one swing cannot hit twice.
                    DealDamage = AttackCooldownRW.Value.value >= UnitBaseDataRO.applyDelay &&
                                 ReducedCooldown < UnitBaseDataRO.applyDelay;

                    return true;
                }
            }
        }

        #region Query Definitions

        /// <summary>
        /// Melee units the job runs on. Range units and dead, exploded, delayed-destroy and trap
        /// entities are excluded.
        /// </summary>
        private EntityQuery _query;
        /// <summary>
        /// Candidates for the spatial map, used to size it before it is refilled each update.
        /// </summary>
        private EntityQuery _queryUnited;

        #endregion

        #region Archetypes

        private EntityArchetype
            _changeRequestArchetype;

        #endregion

        #region Structs

        private Utility.SpatialSearchMap _unitedSpatialMap;
        /// <summary>
        /// Passed as the resolution argument when the spatial map is initialized.
        /// </summary>
        private const int SEARCH_RESOLUTION = 10;

        #endregion

        #region Methods

        [Attributes.ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            _query = GetEntityQuery(
              new EntityQueryDesc
              {
                  All = new ComponentType[]
                  {                   
                      ComponentType.ReadWrite<MmAnimationPropertyType>(),
                      ComponentType.ReadWrite<MmAnimationPropertyTime>(),
                      ComponentType.ReadWrite<AttackCooldown>(),
                      ComponentType.ReadWrite<Rotation>(),
                      ComponentType.ReadOnly<Components.Navigation.AgentBase>(),
                      ComponentType.ReadOnly<LocalToWorld>(),
                      ComponentType.ReadOnly<Translation>(),
                      ComponentType.ReadOnly<MeleeUnit>(),
                      ComponentType.ReadOnly<UnitBase>(),
                      ComponentType.ReadOnly<ObjectId>(),
                  },
                  None = new ComponentType[]
                  {
                      ComponentType.ReadOnly<RangeUnit>(),
                      ComponentType.ReadOnly<Dead>(),
                      ComponentType.ReadOnly<Exploded>(),
                      ComponentType.ReadOnly<DelayedDestroy>(),
                      ComponentType.ReadOnly<MineTrapBase>(),
                      ComponentType.ReadOnly<SpikeTrapBase>()
                  }
              });

            _queryUnited = GetEntityQuery(
                new EntityQueryDesc
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadOnly<LocalToWorld>(),
                    }, 
                    Any = new ComponentType[]
                    {
                        ComponentType.ReadOnly<Unit>(),
                        ComponentType.ReadOnly<Citizen>(),
                        ComponentType.ReadOnly<BuildingBase>()
                    },
                    None = new ComponentType[]
                    {
                        ComponentType.ReadOnly<Dead>(),
                        ComponentType.ReadOnly<DelayedDestroy>(),
                        ComponentType.ReadOnly<IsInside>(),
                        ComponentType.ReadOnly<UnitOnTower>(),
                        ComponentType.ReadOnly<InTraining>(),
                        ComponentType.ReadOnly<GhostCitizen>(),
                        ComponentType.ReadOnly<WaveUnitDisabled>(),
                        ComponentType.ReadOnly<BuildingDestroyRequest>(),
                        ComponentType.ReadOnly<MineTrapBase>(),
                        ComponentType.ReadOnly<SpikeTrapBase>()
                    }
                }
            );
            
            
            // The system updates only while these singletons exist and _query matches entities, so
            // the settings and session-time singleton reads in ScheduleParallel find their data.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
            RequireForUpdate(_query);
            
            // Every damage request is created from this archetype, which holds only
            // HealthChangeRequest.
            _changeRequestArchetype = EntityManager.CreateArchetype(typeof(HealthChangeRequest));
        }

        protected override void OnDestroy()
        {
            // Releases the spatial map's native storage with the system.
            _unitedSpatialMap.SafeDispose();
        }

        [Attributes.ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            // Sets up the spatial map when the system starts running, before any update fills or
            // reads it.
            _unitedSpatialMap.LazyInitialize(this, SEARCH_RESOLUTION, true, false);
        }

        [Attributes.ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // Combat stops entirely once a win or lose singleton exists.
            if (HasSingleton<WinLoseSingleton>()) return;

            // Copied into a local because Entities.ForEach lambdas cannot capture system fields.
            Utility.SpatialSearchMap map = _unitedSpatialMap;
            // Clears the map and resizes it if the entities matching _queryUnited need more room,
            // as a job chained on Dependency.
            Dependency = map.ClearAndCheckCapacityAsync(_queryUnited, Dependency);

            Entities
                .WithAny<Unit, Citizen>()
                .WithNone<Dead, DelayedDestroy, IsInside>()
                .WithNone<UnitOnTower, WaveUnitDisabled, InTraining>()
                .WithNone<GhostCitizen, MineTrapBase, SpikeTrapBase>()
                .ForEach((Entity e, in LocalToWorld ltw) =>
                {
                    // Units and citizens are added as points at their world XZ position, in
                    // parallel.
                    map.AddParallel(ltw.Position.xz, e);
                }).ScheduleParallel();

            // Buildings are added as XZ bounds rather than points, on a single thread, chained
            // after the unit pass.
            Entities
                .WithNone<Dead, DelayedDestroy, BuildingDestroyRequest>()
                .WithNone<MineTrapBase, SpikeTrapBase>()
                .ForEach((Entity e, in BuildingBase buildingBase) =>
                {
                    var worldMinSize = buildingBase.currentMapWorldBounds;
                    map.Add(e, (float4)worldMinSize);
                }).Schedule();

            // Chained through Dependency after both fill passes, so the job reads a complete map;
            // its handle becomes the system's dependency.
            Dependency = DealMeleeDamageJob.ScheduleParallel(this, _query, Dependency,
                ChangeCommandBuffer.AsParallelWriter(), _changeRequestArchetype, map);
        }

        #endregion
    }
}
