/*
 * Drives the summon skill with two parallel jobs that make their structural changes through one
 * shared parallel command buffer. The first job starts a cast from a player command. For each
 * selected player summoner that has the skill enabled and auto-cast off, it adds the cast
 * components, switches the fight state to casting and stops navigation. The second job advances
 * every unit already casting a summon: it plays the cast animation, turns the caster toward the
 * summon point, spawns units and effects once the remaining cooldown crosses the apply threshold,
 * and ends the cast once it drops past the cast-duration threshold. Both jobs read skill
 * definitions from the shared skills container and register themselves as its readers, and both
 * request game-state updates after they change units.
 */
using Attributes;
using Audio;
using Components;
using Components.Commands;
using Components.Commands.UnitCommands;
using static Components.Navigation;
using Components.RawComponents;
using Components.RawComponents.CastSkillsComponents;
using Components.RawComponents.FightComponents;
using Components.RawComponents.ResearchComponents;
using Components.Skills;
using Components.SingletonComponents;
using Components.Structs;
using Systems.ComponentSystemGroups;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EnumsStorage;

namespace Systems.FightSystems.SkillSystems
{
    /// <summary>
    /// Process summon skill
    /// </summary>
    [UpdateInGroup(typeof(FightGroup))]
    [UpdateAfter(typeof(AttackSearchSystem))]
    public class SummonSkillSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Units currently casting. They carry fight state, skills, summon data, a cast target,
        /// Summoner and InCast, and are not dead, exploded or waiting for destruction.
        /// SummonSkillJob runs over this query.
        /// </summary>
        private EntityQuery _query;
        /// <summary>
        /// Candidates for a player summon command. Requiring no SummonSkillData means a unit that
        /// is already in the middle of a summon is not started again.
        /// </summary>
        private EntityQuery _selectedSummonerQuery;
        /// <summary>
        /// Used only as an emptiness check; its entities are neither read nor removed in this
        /// system.
        /// </summary>
        private EntityQuery _playerSummonCommandQuery;

        /// <summary>
        /// Created once in OnCreateSimulation and refreshed on every update before being copied
        /// into both jobs.
        /// </summary>
        private Navigation _navigationUtility;

#region System events

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // The system updates only while these singletons exist. SummonSkillJob reads both the
            // settings and the session time while it is being scheduled.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
            
            var query = new EntityQueryDesc()
            {
                All = new[] {ComponentType.ReadWrite<UnitFightState>(), ComponentType.ReadWrite<SkillsData>(), ComponentType.ReadOnly<AgentBase>(), ComponentType.ReadOnly<SummonSkillData>(), ComponentType.ReadOnly<CastTarget>(), ComponentType.ReadOnly<Summoner>(), ComponentType.ReadOnly<InCast>()},
                None = new[]
                {
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<Exploded>(),
                    ComponentType.ReadOnly<Dead>()
                }
            };
            
            
            // Excluding Enemy limits player summon commands to the player's own selected units.
            var selectedSummonerQuery = new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<Summoner>(),
                    ComponentType.ReadOnly<SkillsData>(),
                    ComponentType.ReadOnly<ObjectId>(),
                    ComponentType.ReadOnly<Selected>(),
                    ComponentType.ReadOnly<Unit>(),
                },
                None = new[]
                {
                    ComponentType.ReadWrite<SummonSkillData>(),

                    ComponentType.ReadWrite<DelayedDestroy>(),
                    ComponentType.ReadWrite<Enemy>(),
                    ComponentType.ReadWrite<Dead>(),
                }
            };
            
            
            var summonCommandQuery = new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<UnitPlayerSummonCommand>(),
                }
            };
            
            _query = GetEntityQuery(query);
            _selectedSummonerQuery = GetEntityQuery(selectedSummonerQuery);
            _playerSummonCommandQuery = GetEntityQuery(summonCommandQuery);
            // A query built from two descriptions matches entities that fit either one. The system
            // therefore updates when there are casting summoners or pending summon commands, even
            // if only one of the two exists.
            RequireForUpdate(GetEntityQuery(query, summonCommandQuery));
            
            _navigationUtility = Navigation.Initialize(this);
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            var skillContainer = SharedNativeContainersUtility.GetContainer<SkillsContainer, SkillsContainerSingleton>(this);
            // The container's read dependency is folded into Dependency before any job that reads
            // the container is scheduled. Each job then registers its own handle as a reader.
            Dependency = SharedNativeContainersUtility.GetReadDependency<SkillsContainerSingleton>(this, Dependency);
            var containersUtility = SkillsUtility.InitializeRead(this, skillContainer);

            // Refreshed before scheduling so that both jobs receive the navigation state of this
            // frame.
            _navigationUtility.Update(this);
            var changeBufferParallel = ChangeCommandBuffer.AsParallelWriter();
            
            // Runs first, and PlayerSummonCommandJob chains after it through Dependency. A cast
            // started by the command job exists only in the command buffer, so SummonSkillJob
            // picks it up after the buffer plays back, not in this frame.
            Dependency = SummonSkillJob.ScheduleParallel(this, _query, Dependency, changeBufferParallel, _navigationUtility, containersUtility);

            ProcessSummonCommand(changeBufferParallel, containersUtility);
        }

        private void ProcessSummonCommand(EntityCommandBuffer.ParallelWriter changeBufferParallel, SkillsUtility skillsUtility)
        {
            // Scheduling is skipped when there is no command or no candidate. The job itself never
            // reads the command component, so when both exist it acts on every matching selected
            // summoner.
            if (_playerSummonCommandQuery.IsEmptyIgnoreFilter || _selectedSummonerQuery.IsEmptyIgnoreFilter)
            {
                return;
            }
            Dependency = PlayerSummonCommandJob.Schedule(this, _selectedSummonerQuery, Dependency, changeBufferParallel, skillsUtility, _navigationUtility);
        }
#endregion

        /// <summary>
        /// Starts a summon cast on selected player summoners. The summon point is the caster's own
        /// position and the cast target is the caster itself. While casting, the caster is stopped
        /// and put into a defend state.
        /// </summary>
        [BurstCompile]
        internal struct PlayerSummonCommandJob : IJobEntityBatch
        {
            /// <summary>
            /// Written per entity with the stop values returned by the navigation utility, directly
            /// into the chunk arrays rather than through the buffer.
            /// </summary>
            private ComponentTypeHandle<AgentStatus> _agentStatusHandleRW;
            private ComponentTypeHandle<AgentTarget> _agentTargetHandleRW;
            [ReadOnly] private ComponentDataFromEntity<Translation> _translationDataRO;
            [ReadOnly] private EntityTypeHandle _entityTypeHandleRO;
            [ReadOnly] private ComponentTypeHandle<SkillsData> _skillsDataHandleRO;
            
            private UnitFightState.Accessor _unitFightStateAccessor;
            
            private GameStateArchetypesStorage _gameStateArchetypesStorage;
            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;

            private SkillsUtility _skillsUtility;
            private Navigation _navigationUtility;

            /// <summary>
            /// Despite its name, this schedules the job in parallel over the query.
            /// </summary>
            public static JobHandle Schedule(SystemBase system, EntityQuery query, JobHandle dependency, EntityCommandBuffer.ParallelWriter changeBufferParallel, SkillsUtility skillsUtility, Navigation navigationUtility)
            {
                dependency = new PlayerSummonCommandJob
                    {
                        _agentStatusHandleRW = system.GetComponentTypeHandle<AgentStatus>(),
                        _agentTargetHandleRW = system.GetComponentTypeHandle<AgentTarget>(),
                        _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
                        _entityTypeHandleRO = system.GetEntityTypeHandle(),
                        _skillsDataHandleRO = system.GetComponentTypeHandle<SkillsData>(true),
                        
                        _unitFightStateAccessor = UnitFightState.Accessor.InitializeAccessor(system),
                        
                        _navigationUtility = navigationUtility,
                        _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                        _skillsUtility = skillsUtility,
                        _changeBufferParallel = changeBufferParallel,
                    }
                    .ScheduleParallel(query, dependency);
                // Registers this job as a reader of the skills container so that later writers
                // wait for it.
                SharedNativeContainersUtility.AddReadDependency<SkillsContainerSingleton>(system, dependency);
                return dependency;
            }
            
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                // Records whether any entity in the batch started a cast, so that the unit
                // game-state update is requested at most once per batch instead of once per
                // entity.
                var hasChanges = false;
                var entities = batchInChunk.GetNativeArray(_entityTypeHandleRO);
                var agentStatuses = batchInChunk.GetNativeArray(_agentStatusHandleRW);
                var agentTargets = batchInChunk.GetNativeArray(_agentTargetHandleRW);
                var skillsDatas = batchInChunk.GetNativeArray(_skillsDataHandleRO);

                for (var i = 0; i < entities.Length; i++)
                {
                    var playerEntity = entities[i];
                    // Summoners without the summon skill enabled are ignored entirely.
                    if (!_skillsUtility.HasEnabledSkill(playerEntity, UnitSkillType.Summon))
                    {
                        continue;
                    }
                
                    // Units with summon auto-cast enabled are left untouched. So are units whose
                    // fight state is already mid-switch, which keeps the Begin/End switch below
                    // from opening while another one is open.
                    if (!skillsDatas[i].AutoCastEnabled(UnitSkillType.Summon) && !_unitFightStateAccessor.StateSwitchInProgress(playerEntity))
                    {
                        var playerTranslation = _translationDataRO[playerEntity];
                        var playerPosition = playerTranslation.Value.xz;
                        _skillsUtility.GetSkillData(playerEntity, out SummonSkill summonSkill);
                        // The cooldown starts at its full value. SummonSkillJob treats
                        // cooldownTimeLeft equal to cooldown as the first frame of the cast, which
                        // is when it raises the boss and lich start events.
                        var skillData = new SummonSkillData(summonSkill.cooldown, playerPosition);
                        
                        _changeBufferParallel.AddComponent(batchIndex, playerEntity, skillData);
                        _changeBufferParallel.AddComponent(batchIndex, playerEntity, new Unit2dVoiceAudioTask{type = Unit2dVoiceEventType.SkillPlayerSummon});
                        _changeBufferParallel.AddComponent(batchIndex, playerEntity, new CastTarget(playerEntity, UnitSkillType.Summon));
                        _changeBufferParallel.AddComponent<InCast>(batchIndex, playerEntity);
                        // A null InDefend component is added to match the InDefend flag set in the
                        // fight state below.
                        _changeBufferParallel.AddComponent(batchIndex, playerEntity, InDefend.Null);
                        // State edits must sit between BeginStateSwitch and EndStateSwitch. The
                        // switch adds the cast, defend and cast-target flags, and clears the
                        // fight, patrol, forced move/cast/attack, attack-point, attack-in-move,
                        // fight-target and command-queue flags.
                        var state = _unitFightStateAccessor.BeginStateSwitch(playerEntity);
                        state.AddState(UnitFightStates.InCast|UnitFightStates.InDefend|UnitFightStates.WithCastTarget);
                        state.RemoveState(UnitFightStates.InFight | UnitFightStates.InPatrol | UnitFightStates.InForceMove | UnitFightStates.InForceCast | UnitFightStates.InForceAttack | UnitFightStates.InAttackPoint | UnitFightStates.InAttackInMove | UnitFightStates.WithFightTarget | UnitFightStates.WithCommandQueue);
                        _unitFightStateAccessor.EndStateSwitch(playerEntity, ref state);

                        // ForceStop supplies the target and status values that halt the agent
                        // where it stands.
                        _navigationUtility.ForceStop(out var agentTarget, out var agentStatus);
                        agentStatuses[i] = agentStatus;
                        agentTargets[i] = agentTarget;
                        hasChanges = true;
                    }
                }

                if (hasChanges)
                {
                    // One request per batch covers every cast started in it.
                    _gameStateArchetypesStorage.UpdateGameState(batchIndex, _changeBufferParallel, GameStateUpdateTaskType.Units);
                }
            }
        }

#region Summon

        /// <summary>
        /// Advances each summon cast by one frame. Progress is read from
        /// SummonSkillData.cooldownTimeLeft, which this job only reads and never changes. The apply
        /// moment and the end moment are thresholds measured back from the full cooldown.
        /// </summary>
        [BurstCompile]
        internal struct SummonSkillJob : IJobEntityBatch
        {
            private ComponentTypeHandle<MmAnimationPropertyTime> _mmAnimationPropertyTimeHandleRW;
            private ComponentTypeHandle<MmAnimationPropertyType> _mmAnimationPropertyTypeHandleRW;
            private ComponentTypeHandle<SkillsData> _skillsDataHandleRW;
            private ComponentTypeHandle<Rotation> _rotationHandleRW;
            [ReadOnly] private EntityTypeHandle _entityTypeHandleRO;
            /// <summary>
            /// WaveHolderReference and WithFinalWave are checked only for presence: a chunk holding
            /// either marks all its casters as wave enemies.
            /// </summary>
            [ReadOnly] private ComponentTypeHandle<WaveHolderReference> _waveHolderReferenceHandleRO;
            [ReadOnly] private ComponentTypeHandle<SummonSkillData> _summonSkillDataHandleRO;
            [ReadOnly] private ComponentTypeHandle<InAttackInMove> _inAttackInMoveHandleRO;
            [ReadOnly] private ComponentTypeHandle<WithFinalWave> _withFinalWaveHandleRO;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;
            [ReadOnly] private ComponentTypeHandle<CastTarget> _castTargetHandleRO;
            [ReadOnly] private ComponentTypeHandle<UnitBase> _unitBaseHandleRO;
            [ReadOnly] private ComponentDataFromEntity<Translation> _translationDataRO;
            /// <summary>
            /// Maps the prefab ids stored in the skill definition to prefab entities, for both
            /// summoned units and cast effects.
            /// </summary>
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
            [ReadOnly] private ResearchAffectUtility<ResearchNavigationAgentAffectData, AgentBase, NavigationAgentBaseData> _navigationAffectUtilityRO;
            [ReadOnly] private UnitSpawnUtility.JobThread _unitSpawnUtility;
            
            private UnitFightState.Accessor _unitFightStateAccessor;
            
            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;
            private GameStateArchetypesStorage _gameStateArchetypesStorage;

            private SkillsUtility _skillsUtility;

            private Navigation _navigationUtility;
            private WavesTargetUtility _wavesTargetUtility;
            
            /// <summary>
            /// Session elapsed time, stamped onto effect shader start times and animation start
            /// times.
            /// </summary>
            private float _elapsedTime;
            /// <summary>
            /// Frame delta, used for the apply-threshold crossing test and for the rotation step. A
            /// zero delta also suppresses the cast start event.
            /// </summary>
            private float _deltaTime;
            
            /// <summary>
            /// Supplies the per-thread generator used for batch counts, positions and radii.
            /// </summary>
            private ThreadRandom _random;

            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, JobHandle dependency,
                EntityCommandBuffer.ParallelWriter changeBufferParallel, Navigation navigationUtility, SkillsUtility skillsUtility)
            {
                var prefabsMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap;
                var settings = system.GetSingleton<CurrentSettingsSingleton>();
                dependency = new SummonSkillJob
                    {
                        _mmAnimationPropertyTimeHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyTime>(),
                        _mmAnimationPropertyTypeHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyType>(),
                        _skillsDataHandleRW = system.GetComponentTypeHandle<SkillsData>(),
                        _rotationHandleRW = system.GetComponentTypeHandle<Rotation>(),
                        _entityTypeHandleRO = system.GetEntityTypeHandle(),
                        _waveHolderReferenceHandleRO = system.GetComponentTypeHandle<WaveHolderReference>(true),
                        _summonSkillDataHandleRO = system.GetComponentTypeHandle<SummonSkillData>(true),
                        _inAttackInMoveHandleRO = system.GetComponentTypeHandle<InAttackInMove>(true),
                        _withFinalWaveHandleRO = system.GetComponentTypeHandle<WithFinalWave>(true),
                        _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                        _castTargetHandleRO = system.GetComponentTypeHandle<CastTarget>(true),
                        _unitBaseHandleRO = system.GetComponentTypeHandle<UnitBase>(true),
                        _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
                        _prefabsMap = prefabsMap,
                        _navigationAffectUtilityRO = ResearchAffectUtility<ResearchNavigationAgentAffectData, AgentBase, NavigationAgentBaseData>.Get(system),
                        _unitSpawnUtility = UnitSpawnUtility.JobThread.Init(system, prefabsMap, settings),
                        
                        _unitFightStateAccessor = UnitFightState.Accessor.InitializeAccessor(system),
                        
                        _changeBufferParallel = changeBufferParallel,
                        _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                        _skillsUtility = skillsUtility,
                        _navigationUtility = navigationUtility,
                        _wavesTargetUtility = WavesTargetUtility.Initialize(system),
                        _elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
                        _deltaTime = system.Time.DeltaTime,
                        _random = system.GetSingleton<ThreadRandomSingleton>().Random
                    }
                    .ScheduleParallel(query, dependency);
                SharedNativeContainersUtility.AddReadDependency<SkillsContainerSingleton>(system, dependency);
                return dependency;
            }
            
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                // Chunk arrays are fetched once per batch. Per-entity values are then loaded and
                // written back inside the loop.
                var currentInfo = new CurrentInfo(ref batchInChunk, ref this, batchIndex);
                // Taken by reference so that every random draw in this batch advances the same
                // generator state.
                ref var rnd = ref _random.GetRandomRef();

                for (var i = 0; i < batchInChunk.Count; i++)
                {
                    currentInfo.InitPerEntityData(i, ref this);
                    // The query matches casts of any skill, so entities casting something else are
                    // skipped, and nothing is written back for them.
                    if (currentInfo.CastTarget.skillType != UnitSkillType.Summon)
                    {
                        continue;
                    }
                    ProcessCast(ref currentInfo, ref rnd);
                    // Persists the animation, skills data and rotation changes. This also runs
                    // after an early return in ProcessCast, in which case it writes back unchanged
                    // values.
                    currentInfo.WriteEntityDataBack();
                }
            }
            
            private void ProcessCast(ref CurrentInfo currentInfo, ref Random rnd)
            {
                // While another state switch is open on the caster, the whole frame of the cast is
                // skipped, including animation and rotation.
                if (_unitFightStateAccessor.StateSwitchInProgress(currentInfo.Entity))
                {
                    return;
                }
                
                _skillsUtility.GetSkillData(currentInfo.Entity, out SummonSkill summonSkill);
                
                // Order matters. The summon animation is set first, and EndCast may replace it
                // with Idle1 in the same frame, so the frame that ends the cast leaves the caster
                // idle.
                SetAnimationStates(ref currentInfo, summonSkill.animationType);
                RotateToTarget(ref currentInfo);
                DoCast(ref currentInfo, ref rnd, summonSkill);
                EndCast(ref currentInfo, summonSkill);
            }
            
            private void DoCast(ref CurrentInfo currentInfo, ref Random rnd, SummonSkill summonSkill)
            {
                // Fires only in the frame whose step crosses the threshold T = cooldown -
                // applyDelay. With cooldown 10 and applyDelay 0.5, T is 9.5; a time left of 9.52
                // with a delta of 0.03 gives 9.49 ≤ 9.5 while 9.52 > 9.5, so the cast applies.
                // With a time left of 9.49 the second test fails.
                var applyCast = currentInfo.SummonSkillData.cooldownTimeLeft - _deltaTime <= summonSkill.cooldown - summonSkill.applyDelay && currentInfo.SummonSkillData.cooldownTimeLeft > summonSkill.cooldown - summonSkill.applyDelay;
                
                // Exact equality with the full cooldown marks the first cast frame, since
                // PlayerSummonCommandJob creates the data with exactly that value. Only DemonBoss
                // and LichSummon casters raise a map event here; other unit types produce none.
                if (currentInfo.SummonSkillData.cooldownTimeLeft == summonSkill.cooldown && _deltaTime != 0f)
                    switch (currentInfo.SummonerUnitType)
                    {
                        case UnitType.DemonBoss:
                        case UnitType.LichSummon:
                            var eventEntity = _changeBufferParallel.CreateEntity(currentInfo.BatchIndex);
                            _changeBufferParallel.AddComponent(currentInfo.BatchIndex, eventEntity, new OneShotEventTask 
                            { 
                                type = currentInfo.SummonerUnitType == UnitType.DemonBoss ? MapOneShotEventType.SummonBoss : MapOneShotEventType.SummonLich, 
                                translation = currentInfo.Translation.Value 
                            });
                            break;
                    }

                    
                // Outside the apply frame, only animation, rotation and the end check take effect.
                if (!applyCast)
                {
                    return;
                }
                
                for (int i = 0; i < summonSkill.spawnBatchesCount; i++)
                {
                    // Unity.Mathematics NextInt excludes its upper bound. With a minimum of 2 and
                    // a maximum of 5, a batch holds 2, 3 or 4 units.
                    var count = rnd.NextInt(summonSkill.countInBatchMin, summonSkill.countInBatchMax);
                    
                    // Only RandomInCircle mode uses batchCenter, offset from the caster's position
                    // within the batch radius bounds. In the other mode every batch is placed
                    // around the stored summon point and this zero center is ignored.
                    var batchCenter = float2.zero;
                    if (summonSkill.mode == Components.Skills.SummonSkill.SummonMode.RandomInCircle)
                    {
                        var playerTranslation = currentInfo.Translation;
                        batchCenter = playerTranslation.Value.xz + UtilityMethods.GetRandomInCircle(rnd, summonSkill.batchesSpawnRadiusMax, summonSkill.batchesSpawnRadiusMin);
                    }
                    
                    // Drawn once per batch, so every unit of a batch scatters within the same
                    // radius.
                    var areaRadius = rnd.NextFloat(summonSkill.batchSpawnAreaRadiusMin, summonSkill.batchSpawnAreaRadiusMax);
                    for (int j = 0; j < count; j++)
                    {
                        float2 targetPosition;
                        if (summonSkill.mode == Components.Skills.SummonSkill.SummonMode.RandomInCircle)
                        {
                            targetPosition = batchCenter + UtilityMethods.GetRandomInCircle(rnd, areaRadius);
                        }
                        else
                        {
                            targetPosition = currentInfo.SummonSkillData.summonPoint + UtilityMethods.GetRandomInCircle(rnd, areaRadius);
                        }
                        
                        // An effect is spawned at each unit's position, not once per batch.
                        SpawnCastEffect(ref currentInfo, targetPosition, summonSkill);
                        SpawnUnitPrefabs(ref currentInfo, ref rnd, targetPosition, summonSkill);
                    }
                }
                
                // For non-enemy casters, unit and resource game-state updates are requested once
                // per applied cast, after all batches have spawned.
                if (!_unitSpawnUtility.IsEnemy(currentInfo.Entity))
                {
                    _gameStateArchetypesStorage.UpdateGameState(currentInfo.BatchIndex, _changeBufferParallel, GameStateUpdateTaskType.Units);
                    _gameStateArchetypesStorage.UpdateGameState(currentInfo.BatchIndex, _changeBufferParallel, GameStateUpdateTaskType.Resources);
                }
            }

            private void SpawnUnitPrefabs(ref CurrentInfo currentInfo, ref Random rnd, float2 targetPosition, SummonSkill summonSkill)
            {
                // The skill's prefab id has to be present in the prefab map.
                var spawnEntity = _prefabsMap[summonSkill.prefab];
                // Wave-enemy status of the caster flips the first two spawn flags. The returned
                // entity is then used only through the same command buffer and batch index.
                var spawnedEntity = _unitSpawnUtility.Spawn(spawnEntity, targetPosition.ToF3(), quaternion.identity, !currentInfo.IsWaveEnemy, !currentInfo.IsWaveEnemy, false, _changeBufferParallel, currentInfo.BatchIndex, ref rnd);
                
                // Summons of casters that are not wave enemies get no orders here.
                if (!currentInfo.IsWaveEnemy)
                {
                    return;
                }
                
                // Every summoned wave unit is sent toward the current wave target point with a
                // deferred navigation request.
                var waveDestinationPoint = _wavesTargetUtility.GetTargetPoint(_translationDataRO);
                _navigationUtility.ForceRequestDeferred(waveDestinationPoint, spawnedEntity, currentInfo.BatchIndex, _changeBufferParallel);

                _changeBufferParallel.AddComponent(currentInfo.BatchIndex, spawnedEntity, new InAttackInMove(waveDestinationPoint));
                _changeBufferParallel.AddComponent(currentInfo.BatchIndex, spawnedEntity, new InDefend(waveDestinationPoint, default));
                // The fight state is set directly, matching the InDefend and InAttackInMove
                // components just added with the same target point.
                _changeBufferParallel.AddComponent(currentInfo.BatchIndex, spawnedEntity, new UnitFightState(UnitFightStates.InDefend | UnitFightStates.InAttackInMove));
                // Because of WithFinalWave, a summoned unit that later casts a summon of its own
                // counts as a wave enemy, since CurrentInfo checks that component per chunk.
                _changeBufferParallel.AddComponent<WithFinalWave>(currentInfo.BatchIndex, spawnedEntity);
            }

            private void SpawnCastEffect(ref CurrentInfo currentInfo, float2 targetPosition, SummonSkill summonSkill)
            {
                // No effect is spawned when the effect id is zero or negative, or when the
                // lifetime is negative. A lifetime of zero still spawns one.
                if (summonSkill.effect <= 0 || summonSkill.effectLifetime < 0)
                {
                    return;
                }

                var effectEntity = _changeBufferParallel.Instantiate(currentInfo.BatchIndex, _prefabsMap[summonSkill.effect]);
                // Stamping the current elapsed time lets the effect's shader measure its age from
                // the moment of spawning.
                _changeBufferParallel.AddComponent(currentInfo.BatchIndex, effectEntity, new ShaderStartTime(_elapsedTime));
                _changeBufferParallel.AddComponent(currentInfo.BatchIndex, effectEntity, new Translation {Value = targetPosition.ToF3()});
                _changeBufferParallel.AddComponent(currentInfo.BatchIndex, effectEntity, new DelayedDestroy {timeLeft = summonSkill.effectLifetime});
                _changeBufferParallel.AddComponent(currentInfo.BatchIndex, effectEntity, new OneShotEventTask{type = MapOneShotEventType.SummonFromSkill});
            }

            private void EndCast(ref CurrentInfo currentInfo, SummonSkill summonSkill)
            {
                // The end threshold is cooldown - castDuration. With cooldown 10 and castDuration
                // 1.5, the cast ends once the time left is at most 8.5. Unlike the apply check,
                // this is not a crossing test, so it holds on every later frame that reaches this
                // method.
                if (currentInfo.SummonSkillData.cooldownTimeLeft > summonSkill.cooldown - summonSkill.castDuration)
                {
                    return;
                }
                
                // Resets the gap before the caster's next skill to its base value.
                currentInfo.SkillsData.castBetweenSkillsCooldown = currentInfo.SkillsData.castBetweenSkillsCooldownBase;
                var state = _unitFightStateAccessor.BeginStateSwitch(currentInfo.Entity);
                // Only the cast and cast-target flags are cleared here. The InCast, CastTarget and
                // SummonSkillData components remain on the entity.
                state.RemoveState(UnitFightStates.InCast|UnitFightStates.WithCastTarget);
                _unitFightStateAccessor.EndStateSwitch(currentInfo.Entity, ref state);
                SetAnimationStates(ref currentInfo, AnimationType.Idle1);
            }

            private void RotateToTarget(ref CurrentInfo currentInfo)
            {
                // Research-adjusted agent data supplies the rotation speed used for turning.
                var navigationAgentData = _navigationAffectUtilityRO.GetData(currentInfo.Entity);
                var vector = currentInfo.SummonSkillData.summonPoint - currentInfo.Translation.Value.xz;
                // The flat direction from caster to summon point is lifted into the XZ plane, with
                // its second component becoming z.
                var targetRotation = quaternion.LookRotationSafe(new float3(vector.x, 0, vector.y), math.up());
                var angle = Utility.Extensions.Angle(currentInfo.Rotation.Value, targetRotation);
                // Turns only when more than one degree off target, by at most rotationSpeed ×
                // deltaTime per frame, with the angle already computed passed along.
                if (math.degrees(angle) > 1)
                {
                    currentInfo.Rotation.Value =
                        Utility.Extensions.RotateTowards(currentInfo.Rotation.Value, targetRotation, _deltaTime * navigationAgentData.rotationSpeed, angle);
                }
            }
            
            private void SetAnimationStates(ref CurrentInfo currentInfo, AnimationType type)
            {
                // Time is stamped only when the type changes, so calling again with the same type
                // keeps the original start time rather than restarting the animation.
                if (currentInfo.MmAnimationPropertyType.Value == (int) type)
                {
                    return;
                }

                currentInfo.MmAnimationPropertyType.Value = (int) type;
                currentInfo.MmAnimationPropertyTime.Value = _elapsedTime;
            }
            
            /// <summary>
            /// Caches one chunk's arrays and one entity's values. The public fields are editable
            /// copies that WriteEntityDataBack stores, while the private values are exposed
            /// read-only through getters.
            /// </summary>
            private struct CurrentInfo
            {
                public MmAnimationPropertyTime MmAnimationPropertyTime;
                public MmAnimationPropertyType MmAnimationPropertyType;
                public SkillsData SkillsData;
                public Rotation Rotation;
                
                private SummonSkillData _summonSkillData;
                private Translation _translation;
                private CastTarget _castTarget;
                private Entity _entity;
                
                /// <summary>
                /// Stays at -1 until InitPerEntityData selects an entity, and then indexes every
                /// write-back.
                /// </summary>
                private int _entityIndex;
                private int _batchIndex;
                private bool _isWaveEnemy;
                private bool _chunkIsWaveEnemy;
                private bool _hasInAttackInMove;
                private UnitType _summonerUnitType;

                /// <summary>
                /// Chunk-wide arrays, valid for the lifetime of one Execute call.
                /// </summary>
                private NativeArray<MmAnimationPropertyTime> _mmAnimationPropertyTimes;
                private NativeArray<MmAnimationPropertyType> _mmAnimationPropertyTypes;
                private NativeArray<SkillsData> _skillsDatas;
                private NativeArray<Rotation> _rotations;
                private NativeArray<CastTarget> _castTargets;
                private NativeArray<Translation> _translations;
                private NativeArray<SummonSkillData> _summonSkillDatas;
                private NativeArray<InAttackInMove> _inAttackInMoves;
                private NativeArray<UnitBase> _unitBase;
                private NativeArray<Entity> _entities;
                
                public SummonSkillData SummonSkillData => _summonSkillData;
                public Translation Translation => _translation;
                public CastTarget CastTarget => _castTarget;
                public Entity Entity => _entity;
                public int BatchIndex => _batchIndex;
                public bool IsWaveEnemy => _isWaveEnemy;
                public UnitType SummonerUnitType => _summonerUnitType;

                public CurrentInfo(ref ArchetypeChunk chunk, ref SummonSkillJob job, int batchIndex)
                {
                    _batchIndex = batchIndex;
                    _entities = chunk.GetNativeArray(job._entityTypeHandleRO);
                    _mmAnimationPropertyTimes = chunk.GetNativeArray(job._mmAnimationPropertyTimeHandleRW);
                    _mmAnimationPropertyTypes = chunk.GetNativeArray(job._mmAnimationPropertyTypeHandleRW);
                    _skillsDatas = chunk.GetNativeArray(job._skillsDataHandleRW);
                    _rotations = chunk.GetNativeArray(job._rotationHandleRW);
                    _hasInAttackInMove = chunk.Has(job._inAttackInMoveHandleRO);
                    // Left as a default array when the chunk lacks InAttackInMove. It is only
                    // indexed after _hasInAttackInMove has been checked.
                    _inAttackInMoves = _hasInAttackInMove ? chunk.GetNativeArray(job._inAttackInMoveHandleRO) : default;
                    _castTargets = chunk.GetNativeArray(job._castTargetHandleRO);
                    _translations = chunk.GetNativeArray(job._translationHandleRO);
                    _summonSkillDatas = chunk.GetNativeArray(job._summonSkillDataHandleRO);
                    // The wave flag is decided per chunk from archetype membership, so every
                    // entity in the batch starts from the same value. InitPerEntityData resets it
                    // to that value for each entity and may then widen it to true.
                    _chunkIsWaveEnemy = chunk.Has(job._waveHolderReferenceHandleRO) || chunk.Has(job._withFinalWaveHandleRO);
                    _isWaveEnemy = _chunkIsWaveEnemy;
                    _unitBase = chunk.GetNativeArray(job._unitBaseHandleRO);
                    // Per-entity values start empty here and are filled in for each entity by
                    // InitPerEntityData.
                    this._summonerUnitType = UnitType.None;

                    _summonSkillData = default;
                    _translation = default;
                    _castTarget = default;
                    _entity = Entity.Null;
                    _entityIndex = -1;
                    MmAnimationPropertyTime = default;
                    MmAnimationPropertyType = default;
                    SkillsData = default;
                    Rotation = default;
                }

                /// <summary>
                /// Loads entity index from the cached arrays and recomputes the wave-enemy flag for
                /// it.
                /// </summary>
                public void InitPerEntityData(int index, ref SummonSkillJob job)
                {
                    _entityIndex = index;
                    // Resetting to the chunk value stops one entity's widening to true from
                    // carrying over to the next entity.
                    _isWaveEnemy = _chunkIsWaveEnemy;
                    MmAnimationPropertyTime = _mmAnimationPropertyTimes[index];
                    MmAnimationPropertyType = _mmAnimationPropertyTypes[index];
                    SkillsData = _skillsDatas[index];
                    Rotation = _rotations[index];
                    _summonSkillData = _summonSkillDatas[index];
                    _translation = _translations[index];
                    _castTarget = _castTargets[index];
                    _entity = _entities[index];

                    var unitBase = _unitBase[index];
                    // The summoner's unit type decides which start event DoCast raises, if any.
                    _summonerUnitType = unitBase.value.Value.type;

                    if (!_hasInAttackInMove)
                    {
                        return;
                    }

                    var inAttackInMove = _inAttackInMoves[index];
                    // A caster attack-moving to within 2 units of the wave target also counts as a
                    // wave enemy, because the comparison is on squared distance against 4. For a
                    // target at (10,0) and a point at (11,1), the squared distance is 2, so the
                    // flag becomes true.
                    var wavesTargetPoint = job._wavesTargetUtility.GetTargetPoint(job._translationDataRO);
                    _isWaveEnemy = _isWaveEnemy || math.distancesq(inAttackInMove.targetPoint, wavesTargetPoint) < 4f;
                }

                /// <summary>
                /// Must follow InitPerEntityData for the same entity. Only the four writable
                /// components are stored back.
                /// </summary>
                public void WriteEntityDataBack()
                {
                    _mmAnimationPropertyTimes[_entityIndex] = MmAnimationPropertyTime;
                    _mmAnimationPropertyTypes[_entityIndex] = MmAnimationPropertyType;
                    _skillsDatas[_entityIndex] = SkillsData;
                    _rotations[_entityIndex] = Rotation;
                }
            }
        }
        #endregion
    }
}
