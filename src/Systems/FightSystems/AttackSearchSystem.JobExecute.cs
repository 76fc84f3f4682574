/*
 * Builds and runs a chunk-batch job that decides, for each unit, whether to cast a skill, press a
 * forced attack, keep working an existing fight target, or search for a new one. GetJob gathers
 * world settings, component lookups, type handles, spatial maps and helper utilities into the job
 * struct once. Execute reads the chunk's component arrays, refills one reused CurrentInfo per
 * entity, and hands it to ProcessUnit. ProcessUnit walks a fixed priority chain. The target
 * handlers write their changes into state.FightState between BeginStateSwitch and EndStateSwitch
 * on the shared fight state accessor.
 */
using System;
using Components;
using Components.RawComponents;
using Components.RawComponents.CastSkillsComponents;
using Components.RawComponents.FightComponents;
using Components.RawComponents.ResearchComponents;
using Components.SharedContainerSingletons;
using Components.Skills;
using Components.SingletonComponents;
using Components.Structs;
using JetBrains.Annotations;
using ScriptableObjectDefinitions;
using Systems.ComponentSystemGroups;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.NativeContainers;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems.FightSystems
{
    public partial class AttackSearchSystem : SystemBaseSimulation
    {
        internal partial struct AttackSearchJob : IJobEntityBatch
        {
            /// <summary>
            /// Creates the job value from the calling system and the spatial maps, global maps and
            /// utilities the caller has already prepared. Fields fed from singletons or GameState
            /// are read once here, so values such as _elapsedTime and the population counters stay
            /// fixed for the whole run of this job instance.
            /// </summary>
            public static AttackSearchJob GetJob(
                SystemBase system,
                EntityCommandBuffer.ParallelWriter bufferParallel,
                SpatialSearchMap friendsSpatialMapAll,
                SpatialSearchMap enemiesSpatialMapAll,
                SpatialSearchMap enemiesSpatialMapHighPriority,
                SpatialSearchMap enemiesSpatialMapMediumPriority,
                SpatialSearchMap enemiesSpatialMapLowPriority,
                SpatialSearchMap friendsBuildingSpatialMap,
                SpatialSearchMap enemiesBuildingSpatialMap,
                SpatialSearchMap projectileObstaclesMap,
                SpatialSearchMap corpsesMap,
                SpatialSearchMap enemyCorpsesMap,
                UnitFightState.Accessor unitFightStateAccessor,
                SkillsUtility skillsUtility,
                GlobalMap globalMapFriendly,
                GlobalMap globalMapEnemy,
                Navigation navigationUtility
            )
            {
                // Only the wave melee enemy search rectangle and radius override are taken from
                // these settings.
                var gameWorldSettings = system.GetSingleton<CurrentSettingsSingleton>().globalSettings.data;
                
                // Lookups built with false are writable and are the only ones the job writes
                // through: search filter state, navigation status and target, loitering, attack
                // cooldown and move heading. Every type handle and lookup built with true is
                // read-only. Writing through a read-only one would fail the job safety checks.
                var converter = new AttackSearchJob
                {
                    _waveMeleeEnemySearchRect = gameWorldSettings.waveMeleeEnemySettings.searchRect, _waveMeleeEnemySearchRadiusOverride = gameWorldSettings.waveMeleeEnemySettings.searchRadiusOverride,
                    _unitSearchFilterStateDataRW = system.GetComponentDataFromEntity<UnitSearchFilterState>(false),
                    _agentStatusDataRW = system.GetComponentDataFromEntity<Navigation.AgentStatus>(false),
                    _agentTargetDataRW = system.GetComponentDataFromEntity<Navigation.AgentTarget>(false),
                    _enemyLoiteringDataRW = system.GetComponentDataFromEntity<EnemyLoiteringData>(false),
                    _attackCooldownDataRW = system.GetComponentDataFromEntity<AttackCooldown>(false),
                    _moveHeadingDataRW = system.GetComponentDataFromEntity<MoveHeading>(false),
                    _wayTrackPointsBufferRO = system.GetBufferFromEntity<UnitQueueCommand>(true),
                    _pickableSpawnerOnDestroyHandleRO = system.GetComponentTypeHandle<PickableSpawnerOnDestroy>(true),
                    _enemyResurrectionSkillDataHandleRO = system.GetComponentTypeHandle<EnemyResurrectionSkillData>(true),
                    _playerResurrectionSkillDataHandleRO = system.GetComponentTypeHandle<PlayerResurrectionSkillData>(true),
                    _updateUnitTargetTaskHandleRO = system.GetComponentTypeHandle<UpdateUnitTargetTask>(true),
                    _meteorCastSkillDataHandleRO = system.GetComponentTypeHandle<MeteorCastSkillData>(true),
                    _waveHolderReferenceHandleRO = system.GetComponentTypeHandle<WaveHolderReference>(true),
                    _lastStandSkillDataHandleRO = system.GetComponentTypeHandle<LastStandSkillData>(true),
                    _enemyUnitMetadataHandleRO = system.GetComponentTypeHandle<EnemyUnitMetadata>(true),
                    _cavalrySkillDataHandleRO = system.GetComponentTypeHandle<CavalrySkillData>(true),
                    _berserkSkillDataHandleRO = system.GetComponentTypeHandle<BerserkSkillData>(true),
                    _cocoonSkillDataHandleRO = system.GetComponentTypeHandle<CocoonSkillData>(true),
                    _summonSkillDataHandleRO = system.GetComponentTypeHandle<SummonSkillData>(true),
                    _inAttackInMoveHandleRO = system.GetComponentTypeHandle<InAttackInMove>(true),
                    _healSkillDataHandleRO = system.GetComponentTypeHandle<HealSkillData>(true),
                    _withFinalWaveHandleRO = system.GetComponentTypeHandle<WithFinalWave>(true),
                    _inForceAttackHandleRO = system.GetComponentTypeHandle<InForceAttack>(true),
                    _rageSkillDataHandleRO = system.GetComponentTypeHandle<RageSkillData>(true),
                    _unitSizeBaseHandleRO = system.GetComponentTypeHandle<UnitSizeBase>(true),
                    _localToWorldHandleRO = system.GetComponentTypeHandle<LocalToWorld>(true),
                    _meteorCasterHandleRO = system.GetComponentTypeHandle<MeteorCaster>(true),
                    _cocoonCasterHandleRO = system.GetComponentTypeHandle<CocoonCaster>(true),
                    _enemyResurrectorHandleRO = system.GetComponentTypeHandle<EnemyResurrector>(true),
                    _playerResurrectorHandleRO = system.GetComponentTypeHandle<PlayerResurrector>(true),
                    _unitOnTowerHandleRO = system.GetComponentTypeHandle<UnitOnTower>(true),
                    _inForceCastHandleRO = system.GetComponentTypeHandle<InForceCast>(true),
                    _fightTargetHandleRO = system.GetComponentTypeHandle<FightTarget>(true),
                    _skillsDataHandleRO = system.GetComponentTypeHandle<SkillsData>(true),
                    _castTargetHandleRO = system.GetComponentTypeHandle<CastTarget>(true),
                    _rangeUnitHandleRO = system.GetComponentTypeHandle<RangeUnit>(true),
                    _meleeUnitHandleRO = system.GetComponentTypeHandle<MeleeUnit>(true),
                    _inPatrolHandleRO = system.GetComponentTypeHandle<InPatrol>(true),
                    _inDefendHandleRO = system.GetComponentTypeHandle<InDefend>(true),
                    _summonerHandleRO = system.GetComponentTypeHandle<Summoner>(true),
                    _objectIdHandleRO = system.GetComponentTypeHandle<ObjectId>(true),
                    _inFightHandleRO = system.GetComponentTypeHandle<InFight>(true),
                    _inHoldHandleRO = system.GetComponentTypeHandle<InHold>(true),
                    _inCastHandleRO = system.GetComponentTypeHandle<InCast>(true),
                    _healerHandleRO = system.GetComponentTypeHandle<Healer>(true),
                    _enemyHandleRO = system.GetComponentTypeHandle<Enemy>(true),
                    _wayTrackDataHandleRO = system.GetBufferTypeHandle<UnitQueueCommand>(true),
                    _projectileObstacleBaseDataRO = system.GetComponentDataFromEntity<ProjectileObstacleBase>(true),
                    _cocoonSkillDataDataRO = system.GetComponentDataFromEntity<CocoonSkillData>(true),
                    _delayedDestroyDataRO = system.GetComponentDataFromEntity<DelayedDestroy>(true),
                    _explodedInFlyDataRO = system.GetComponentDataFromEntity<ExplodedInFly>(true),
                    _localToWorldDataRO = system.GetComponentDataFromEntity<LocalToWorld>(true),
                    _unitSizeBaseDataRO = system.GetComponentDataFromEntity<UnitSizeBase>(true),
                    _buildingBaseDataRO = system.GetComponentDataFromEntity<BuildingBase>(true),
                    _unitOnTowerDataRO = system.GetComponentDataFromEntity<UnitOnTower>(true),
                    _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
                    _towerPlaceDataRO = system.GetComponentDataFromEntity<TowerPlace>(true),
                    _meleeUnitDataRO = system.GetComponentDataFromEntity<MeleeUnit>(true),
                    _gateStateDataRO = system.GetComponentDataFromEntity<GateState>(true),
                    _rotationDataRO = system.GetComponentDataFromEntity<Rotation>(true),
                    _isInsideDataRO = system.GetComponentDataFromEntity<IsInside>(true),
                    _unitBaseDataRO = system.GetComponentDataFromEntity<UnitBase>(true),
                    _parentDataRO = system.GetComponentDataFromEntity<Parent>(true),
                    _healthDataRO = system.GetComponentDataFromEntity<Health>(true),
                    _deadDataRO = system.GetComponentDataFromEntity<Dead>(true),
                    _elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
                    _globalMap = globalMapFriendly,
                    _globalMapEnemy = globalMapEnemy,
                    _entityType = system.GetEntityTypeHandle(),
                    _random = system.GetSingleton<ThreadRandomSingleton>().Random,
                    _friendsSpatialMapAll = friendsSpatialMapAll,
                    _enemiesSpatialMapAll = enemiesSpatialMapAll,
                    _enemiesSpatialMapHighPriority = enemiesSpatialMapHighPriority,
                    _enemiesSpatialMapMediumPriority = enemiesSpatialMapMediumPriority,
                    _enemiesSpatialMapLowPriority = enemiesSpatialMapLowPriority,
                    _friendsBuildingSpatialMap = friendsBuildingSpatialMap,
                    _enemiesBuildingSpatialMap = enemiesBuildingSpatialMap,
                    _projectileObstaclesMap = projectileObstaclesMap,
                    _corpsesMap = corpsesMap,
                    _enemyCorpsesMap = enemyCorpsesMap,
                    _skillsUtility = skillsUtility,
                    _prefabsMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap,
                    _gameStateArchetypesStorage = GameStateSystems.GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _projectileAffectUtility = ResearchAffectUtility<ResearchProjectileAffectData, ProjectileDataBase, ProjectileData>.Get(system),
                    _healthAffectUtility = ResearchAffectUtility<ResearchHealthAffectData, HealthBase, HealthBaseData>.Get(system),
                    _unitAffectUtility = ResearchAffectUtility<ResearchUnitAffectData, UnitBase, UnitBaseData>.Get(system),
                    _towerAffectUtility = ResearchAffectUtility<ResearchTowerData, TowerPlace, TowerUnitModify>.Get(system),
                    _pickableSpawnDataMap = system.GetSingleton<ResearchContainerSingleton>().Container.PickableSpawnDataMap,
                    _navigationUtility = navigationUtility,
                    _unitFightStateAccessor = unitFightStateAccessor,
                    _towerPlacesUtility = TowerPlacesUtility.MetadataRO.Initialize(system),
                    _wavesTargetUtility = WavesTargetUtility.Initialize(system),
                    _bufferParallel = bufferParallel,
                    _populationValue = GameState.CommonState.populationValue,
                    _populationMaxValue = GameState.CommonState.populationMaxValue,
                };
                // The job is returned by value and its fields hold what was captured in the
                // initializer above.
                return converter;
            }

            /// <summary>
            /// Processes every entity in the batch in array order, sharing one CurrentInfo and one
            /// random generator reference across the loop. Per-entity work is delegated entirely to
            /// ProcessUnit.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                // The entity array is indexed in step with the component arrays below, so index i
                // refers to the same unit in all of them.
                NativeArray<Entity> entities = batchInChunk.GetNativeArray(_entityType);
                // Taken by reference so each draw advances the generator held in the job's random
                // wrapper, not a local copy. Two units in the batch therefore get different jitter
                // values.
                ref Unity.Mathematics.Random random = ref _random.GetRandomRef();
                // Constructed once per batch from the chunk and the job, then overwritten for each
                // entity by InitPerEntityData.
                var currentInfo = new CurrentInfo(ref batchInChunk, ref this);
                // These arrays cover optional components. Each one may have length zero for a
                // chunk without that component, which the loop checks before indexing.
                var inDefendArray = batchInChunk.GetNativeArray<InDefend>(_inDefendHandleRO);
                var localToWorldArray = batchInChunk.GetNativeArray(_localToWorldHandleRO);
                var inForceAttackArray = batchInChunk.GetNativeArray<InForceAttack>(_inForceAttackHandleRO);
                var inForceCastArray = batchInChunk.GetNativeArray<InForceCast>(_inForceCastHandleRO);
                var inPatrolArray = batchInChunk.GetNativeArray<InPatrol>(_inPatrolHandleRO);
                var inAttackInMoveArray = batchInChunk.GetNativeArray<InAttackInMove>(_inAttackInMoveHandleRO);
                var enemyArray = batchInChunk.GetNativeArray<Enemy>(_enemyHandleRO);
                var rageSkillDataArray = batchInChunk.GetNativeArray<RageSkillData>(_rageSkillDataHandleRO);
                var berserkSkillDataArray = batchInChunk.GetNativeArray<BerserkSkillData>(_berserkSkillDataHandleRO);
                var enemyUnitMetadataArray = batchInChunk.GetNativeArray<EnemyUnitMetadata>(_enemyUnitMetadataHandleRO);
                var unitSizeBaseArray=batchInChunk.GetNativeArray<UnitSizeBase>(_unitSizeBaseHandleRO);
                var castTargetArray = batchInChunk.GetNativeArray<CastTarget>(_castTargetHandleRO);
                var fightTargetArray = batchInChunk.GetNativeArray<FightTarget>(_fightTargetHandleRO);
                var skillsDataArray=batchInChunk.GetNativeArray<SkillsData>(_skillsDataHandleRO);
                var objectIdArray=batchInChunk.GetNativeArray< ObjectId>(_objectIdHandleRO);
                var pickableSpawnerOnDestroyArray=batchInChunk.GetNativeArray<PickableSpawnerOnDestroy>(_pickableSpawnerOnDestroyHandleRO);
                // Each pass handles exactly one entity, and the order of passes matters only
                // through the shared random state.
                for (int i = 0; i < entities.Length; i++)
                {
                    var entity = entities[i];
                    // Local copies of the batch index and a ref to this job, passed into
                    // InitPerEntityData.
                    var batchIndex1 = batchIndex;
                    ref var this1 = ref this;
                    // When the chunk lacks the component, a default struct with all fields zero is
                    // used instead of indexing an empty array. The same pattern repeats for each
                    // optional component below.
                    var inDefend = inDefendArray.Length > 0
                        ? inDefendArray[i]
                        : new InDefend();
                    var localToWorld = localToWorldArray.Length > 0
                        ? localToWorldArray[i]
                        : new LocalToWorld();
                    var inForceAttack = inForceAttackArray.Length > 0
                        ? inForceAttackArray[i]
                        : new InForceAttack();
                    var inForceCast = inForceCastArray.Length > 0
                        ? inForceCastArray[i]
                        : new InForceCast();
                    var inPatrol = inPatrolArray.Length > 0
                        ? inPatrolArray[i]
                        : new InPatrol();
                    var inAttackInMove = inAttackInMoveArray.Length > 0
                        ? inAttackInMoveArray[i]
                        : new InAttackInMove();
                    var enemy = enemyArray.Length > 0
                        ? enemyArray[i]
                        : new Enemy();
                    var rageSkillData = rageSkillDataArray.Length > 0
                        ? rageSkillDataArray[i]
                        : new RageSkillData();
                    var berserkSkillData = berserkSkillDataArray.Length > 0
                        ? berserkSkillDataArray[i]
                        : new BerserkSkillData();
                    var enemyUnitMetadata = enemyUnitMetadataArray.Length > 0
                        ? enemyUnitMetadataArray[i]
                        : new EnemyUnitMetadata();
                    var unitSizeBase = unitSizeBaseArray.Length > 0
                        ? unitSizeBaseArray[i]
                        : new UnitSizeBase();
                    var castTarget = castTargetArray.Length > 0
                        ? castTargetArray[i]
                        : new CastTarget();
                    var fightTarget = fightTargetArray.Length > 0
                        ? fightTargetArray[i]
                        : new FightTarget();
                    var skillsData = skillsDataArray.Length > 0
                        ? skillsDataArray[i]
                        : new SkillsData();
                    var objectId = objectIdArray.Length > 0
                        ? objectIdArray[i]
                        : new ObjectId();
                    var pickableSpawnerOnDestroy = pickableSpawnerOnDestroyArray.Length > 0
                        ? pickableSpawnerOnDestroyArray[i]
                        : new PickableSpawnerOnDestroy();
                    // Replaces all per-entity data in the shared CurrentInfo, so nothing from the
                    // previous entity carries over into these fields.
                    currentInfo.InitPerEntityData(entity, batchIndex1, ref this1, inDefend, localToWorld, inForceAttack,
                        inForceCast, inPatrol, inAttackInMove, enemy, rageSkillData, berserkSkillData,
                        enemyUnitMetadata, unitSizeBase, castTarget, fightTarget, skillsData, objectId, pickableSpawnerOnDestroy);
                    // All decisions for the unit happen inside ProcessUnit, which may write
                    // through the writable lookups and the command buffer.
                    ProcessUnit(ref currentInfo, ref random);
                }
            }

            /// <summary>
            /// Priority order for one unit: skip it entirely, reschedule the search timer, try cast
            /// skills, then forced attack, then existing fight target, then regular search. Each
            /// later step runs only if the earlier ones did not take the unit.
            /// </summary>
            private void ProcessUnit(ref CurrentInfo state, ref Unity.Mathematics.Random random)
            {
                // A unit whose fight state is already mid-switch is left alone this frame,
                // including its search timer.
                if (this._unitFightStateAccessor.StateSwitchInProgress(state.Entity)) return;
                // The timer is rescheduled before any decision, so it moves even when the unit
                // ends up casting or has no search filter. For example, at elapsed time 10.0 the
                // next timer lands between 10.8 and 11.2.
                if (state.SearchTick) ResetSearchTick(ref state, ref random, false);
                // A true result means a cast skill claimed the unit, and attack logic is skipped
                // for this frame.
                if (ProcessCastSkills(ref state, ref random)) return;
                // Units flagged as neither melee nor range stop here, so only casting can act for
                // them.
                if (!state.IsMelee && !state.IsRange) return;
                // A forced attack outranks any existing fight target. Nothing is started while an
                // attack or cast is already running.
                if (state.InForceAttack)
                {
                    if (!state.AttackInProgress && !state.InCast)
                        ProcessInForceAttack(ref random, ref state);
                }
                else if (state.HasFightTarget)
                {
                    // With a target already set, the next attack step is taken only when idle. If
                    // an attack is running while the unit has InAttackInMove, the unit is stopped
                    // via StopUnit instead.
                    if (!state.AttackInProgress && !state.InCast) ProcessRegularFightTarget(ref random, ref state);
                    else if (state.AttackInProgress && state.InAttackInMove) StopUnit(ref state, false);
                }
                else if (state.SearchFiler != EnumsStorage.UnitSearchFilter.None)
                {
                    // A unit with a search filter but no target searches only on a search tick and
                    // only when not casting. Filter None means no search at all.
                    if (!state.InCast && state.SearchTick)
                        ProcessRegularSearch(ref random, ref state);
                }
            }
            
            /// <summary>
            /// Writes the unit's next search time into its UnitSearchFilterState. The value is
            /// either 0 when forImmediateSearch is set, or current elapsed time plus a random 0.8
            /// to 1.2 seconds. The jitter staggers when different units' timers come due.
            /// </summary>
            private void ResetSearchTick(ref CurrentInfo state, ref Unity.Mathematics.Random random, bool forImmediateSearch)
            {
                // Entities without UnitSearchFilterState are skipped, and no random value is drawn
                // for them.
                if (!_unitSearchFilterStateDataRW.HasComponent(state.Entity))return;
                // Read-modify-write through the writable lookup. The component is fetched,
                // changed, and stored back, because the lookup returns a copy of the struct.
                var unitSearchFilterState = _unitSearchFilterStateDataRW[state.Entity];
                unitSearchFilterState.searchTimer = forImmediateSearch
                    ? 0.0f
                    : _elapsedTime + random.NextFloat(0.8f, 1.2f);
                // Without this write-back, the timer change would be lost.
                _unitSearchFilterStateDataRW[state.Entity] = unitSearchFilterState;
            }
            
            /// <summary>
            /// Only casters whose shared between-skills cooldown has reached zero or below try
            /// skills. The skills are tried in a fixed order: Heal, PlayerResurrection,
            /// EnemyResurrection, Cocoon, Summon, MeteorCast. The first enabled skill whose
            /// ProcessCastSkill returns true wins, so a Heal that claims the unit prevents all
            /// later skills this frame.
            /// </summary>
            private bool ProcessCastSkills(ref CurrentInfo state, ref Unity.Mathematics.Random random)
            {
                // The negated <= form also returns false when the cooldown is NaN.
                if (!state.IsCaster || !(state.SkillsData.castBetweenSkillsCooldown <= 0.0f))
                    return false;
                if (state.SkillEnabled(EnumsStorage.UnitSkillType.Heal) && ProcessCastSkill(ref state, ref random, EnumsStorage.UnitSkillType.Heal))
                    return true;
                if (state.SkillEnabled(EnumsStorage.UnitSkillType.PlayerResurrection) && ProcessCastSkill(ref state, ref random, EnumsStorage.UnitSkillType.PlayerResurrection))
                    return true;
                if (state.SkillEnabled(EnumsStorage.UnitSkillType.EnemyResurrection) && ProcessCastSkill(ref state, ref random, EnumsStorage.UnitSkillType.EnemyResurrection))
                    return true;
                if (state.SkillEnabled(EnumsStorage.UnitSkillType.Cocoon) && ProcessCastSkill(ref state, ref random, EnumsStorage.UnitSkillType.Cocoon))
                    return true;
                if (state.SkillEnabled(EnumsStorage.UnitSkillType.Summon) && ProcessCastSkill(ref state, ref random, EnumsStorage.UnitSkillType.Summon))
                    return true;
                
                // MeteorCast is last, and its result is returned directly, since no later skill
                // needs a chance.
                return state.SkillEnabled(EnumsStorage.UnitSkillType.MeteorCast) && ProcessCastSkill(ref state, ref random, EnumsStorage.UnitSkillType.MeteorCast);
            }
            
            /// <summary>
            /// Returns true when this skill claims the unit for the frame. A forced cast or an
            /// existing cast target for the skill claims the unit even when nothing can run because
            /// an attack or cast is in progress. Autocast claims it only when
            /// ProcessRegularCastSearch reports success. A skill in cooldown or without autocast
            /// enabled returns false, letting the next skill in ProcessCastSkills try.
            /// </summary>
            private bool ProcessCastSkill(ref CurrentInfo state, ref Unity.Mathematics.Random random, EnumsStorage.UnitSkillType skillType)
            {
                // A skill on its own cooldown never claims the unit, even if a forced cast for it
                // is pending.
                if (state.CastInCooldown(skillType))
                    return false;
                if (state.InForceCast(skillType))
                {
                    if (!state.AttackInProgress && !state.InCast)
                        this.ProcessInForceCast(ref random, ref state);
                    return true;
                }
                if (state.HasCastTarget(skillType))
                {
                    if (!state.AttackInProgress && !state.InCast)
                        this.ProcessCastTarget(ref random, ref state);
                    return true;
                }
                // With no forced cast and no current target, autocast is the only remaining path
                // for this skill.
                if (!state.AutoCastEnabled(skillType))
                    return false;
                // The && chain means no cast search happens while busy, and false is returned in
                // that case.
                return !state.AttackInProgress && !state.InCast && this.ProcessRegularCastSearch(ref random, ref state, skillType);
            }
            
            /// <summary>
            /// Handles a player-forced cast on a specific target. It first validates the target
            /// through TargetInvalid, passing true as the fourth argument. It then computes
            /// position and range checks for the skill, and makes at most one fight-state change
            /// inside a Begin/EndStateSwitch pair.
            /// </summary>
            private void ProcessInForceCast(ref Unity.Mathematics.Random random, ref CurrentInfo state)
            {
                var target = state.InForceCastData.target;
                // If TargetInvalid reports the target as invalid, nothing else happens. This
                // return sits before BeginStateSwitch, so no switch is left open.
                if (TargetInvalid(target, ref state, ref random, true, state.InForceCastData.skillType, false))
                    return;
                // Out-values filled by CalculateChecksWithCastTarget: target position, radius, and
                // area and position flags.
                float2 position;
                float radius;
                bool targetValid;
                bool targetInAttackArea;
                bool unitInAttackPosition;
                bool unitInAttackRadius;
                CalculateChecksWithCastTarget(ref state, target, state.InForceCastData.skillType, out position, out radius,
                    out targetValid, out targetInAttackArea, out unitInAttackRadius,
                    out unitInAttackPosition);
                
                // Every branch below falls through to EndStateSwitch. No return sits between the
                // pair, so the switch is always closed.
                state.FightState = _unitFightStateAccessor.BeginStateSwitch(state.Entity);
                // Branch order: assign the cast target if the skill has none yet; on a tower and
                // out of area, reset; out of area and out of position, path toward the target;
                // targetValid set, reset; otherwise start the cast once the target is in the area.
                // Resets here pass true.
                if (!state.HasCastTarget(state.InForceCastData.skillType))
                    SetCastTarget(target, radius, position, ref state, state.InForceCastData.skillType);
                else if (!targetInAttackArea && state.IsOnTower)
                    ResetUnitTargets(ref state, ref random, true);
                else if (!targetInAttackArea && !unitInAttackPosition)
                    RequestPath(ref state, position);
                else if (targetValid)
                    ResetUnitTargets(ref state, ref random, true);
                else if (!state.InCast & targetInAttackArea)
                    SetCast(ref state, position, state.InForceCastData.skillType);
                // Closes the switch with the state written in the branch above.
                _unitFightStateAccessor.EndStateSwitch(state.Entity, ref state.FightState, false);
            }

            /// <summary>
            /// Handles a player-forced attack. It follows the same shape as ProcessInForceCast but
            /// uses the fight target checks and adds a line-of-sight test before starting a fight.
            /// At most one branch acts per frame, and all branches change state only between Begin
            /// and EndStateSwitch.
            /// </summary>
            private void ProcessInForceAttack(ref Unity.Mathematics.Random random, ref CurrentInfo state)
            {
                var target = state.InForceAttackData.target;
                // TargetInvalid is called with the same flag values as the forced cast, but with
                // skill type None because this is a plain attack.
                if (this.TargetInvalid(target, ref state, ref random, true, EnumsStorage.UnitSkillType.None, false))
                    return;
                // currentPosition is extra compared with the cast variant; it feeds the
                // line-of-sight check below.
                float2 position;
                float2 currentPosition;
                float radius;
                bool unitInAttackPosition;
                bool unitInAttackRadius;
                bool targetInAttackArea;
                bool targetValid;
                bool targetInAttackPosition;
                // Computes target position, the unit's current position, the radius and the flags.
                // Among the flags, targetValid and targetInAttackPosition are not used by the
                // branches here.
                CalculateChecksWithTarget(ref state, target, out position, out currentPosition, out radius,
                    out targetValid, out unitInAttackRadius, out targetInAttackArea, out targetInAttackPosition, out unitInAttackPosition);

                // Opened before the branch chain and closed after it, with no early return between
                // the two calls.
                state.FightState = _unitFightStateAccessor.BeginStateSwitch(state.Entity);
                // The first frame only assigns the fight target. Moving, checking sight and
                // starting the fight happen on later frames, once HasFightTarget is true.
                if (!state.HasFightTarget)
                    this.SetFightTarget(target, radius, position, ref state, ref random);
                else if (!targetInAttackArea && state.IsOnTower)
                    this.ResetUnitTargets(ref state, ref random, true);
                else if (!targetInAttackArea && !unitInAttackPosition)
                    this.RequestPath(ref state, position);
                else if (targetValid)
                    this.ResetUnitTargets(ref state, ref random, true);
                else if (targetInAttackArea && !LineOfSightToTargetClear(ref state, target, currentPosition.ToF3()))
                {
                    // With the target in area but sight blocked, a tower unit drops its targets
                    // without immediate search. A ground unit paths toward the target only when
                    // not already in attack position. If it is in position, nothing changes this
                    // frame.
                    if (state.IsOnTower) ResetUnitTargets(ref state, ref random, false);
                    else if (!unitInAttackPosition)
                        this.RequestPath(ref state, position);
                }
                else if (!state.InFight & targetInAttackArea)
                {
                    // Reached only with the target in area and sight clear. With bool operands, &
                    // evaluates both sides and gives the same result as &&.
                    this.SetFight(ref state, ref random);
                }
                // Commits whatever the chosen branch wrote into state.FightState.
                _unitFightStateAccessor.EndStateSwitch(state.Entity, ref state.FightState, false);
            }
            
            /// <summary>
            /// Works an existing cast target, typically set by autocast or an earlier forced cast.
            /// It validates the target with false as the fourth argument. Resets issued here always
            /// pass false for immediate search. While a cast is running it re-checks range and
            /// reachability; otherwise it follows the same move-or-cast chain as
            /// ProcessInForceCast.
            /// </summary>
            private void ProcessCastTarget(ref Unity.Mathematics.Random random, ref CurrentInfo state)
            {
                var target = state.CastTarget.target;
                // An invalid target ends processing before any state switch begins.
                if (this.TargetInvalid(target, ref state, ref random, false, state.CastTarget.skillType, false))
                    return;
                float2 position;
                float radius;
                bool targetValid;
                bool targetInAttackArea;
                bool unitInAttackZone;
                bool unitInAttackRadius;
                // unitInAttackZone receives the same out slot that the forced-cast variant names
                // unitInAttackPosition.
                this.CalculateChecksWithCastTarget(ref state, target, state.CastTarget.skillType, out position, out radius,
                    out targetValid, out targetInAttackArea, out unitInAttackRadius,
                    out unitInAttackZone);

                // All branches below stay within this switch, and there is no early return before
                // EndStateSwitch.
                state.FightState = _unitFightStateAccessor.BeginStateSwitch(state.Entity);
                // During a running cast, leaving the unit's attack radius cancels the cast
                // targets. So does targetValid. Out of area and zone leads to either a reset or a
                // path, depending on the area test below.
                if (state.InCast)
                {
                    if (!unitInAttackRadius)
                        ResetUnitTargets(ref state, ref random, false);
                    else if (!targetInAttackArea && !unitInAttackZone)
                    {
                        // The unit paths only when it is off the tower, has a non-negative AreaId,
                        // and the target position maps to the same area in _globalMap. For
                        // example, a unit with AreaId 3 and a target in area 5 is reset rather
                        // than sent a path request.
                        if (state.IsOnTower || state.AreaId < 0 || _globalMap.GetAreaIdByPosition(position) != state.AreaId)
                            ResetUnitTargets(ref state, ref random, false);
                        else
                            RequestPath(ref state, position);
                    }
                    else if (targetValid)
                        ResetUnitTargets(ref state, ref random, false);
                }
                else if (!targetInAttackArea && state.IsOnTower)
                    this.ResetUnitTargets(ref state, ref random, false);
                else if (!targetInAttackArea && !unitInAttackZone)
                    this.RequestPath(ref state, position);
                else if (targetValid)
                    this.ResetUnitTargets(ref state, ref random, false);
                else if (!state.InCast & targetInAttackArea)
                    this.SetCast(ref state, position, state.CastTarget.skillType);
                // Closes the state switch opened above, committing the chosen branch's changes.
                _unitFightStateAccessor.EndStateSwitch(state.Entity, ref state.FightState, false);
            }
        }
    }
}
