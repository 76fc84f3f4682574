/*
 * Runs the deadly-cold disaster for citizens, using per-citizen Cold components that track how
 * long each has been cold and when it dies. Each frame while a current disaster exists, a
 * single-threaded job first sets who is cold by comparing citizen counts with a stockpiled
 * resource, then a parallel batch job ages cold citizens and kills them. When an end singleton
 * appears, a third job clears every Cold and spends the resource. All three jobs are chained
 * through Dependency and record into the shared change command buffer. A persistent flag carries a
 * pending day start across frames.
 */
using Components.RawComponents;

namespace Systems
{
    using Attributes;
    using Components;
    using Components.SingletonComponents;
    using ScriptableObjectDefinitions;
    using Systems.GameStateSystems;
    using UI;
    using Unity.Burst;
    using Unity.Collections;
    using Unity.Entities;
    using Unity.Jobs;
    using Unity.Mathematics;
    using UnityEngine;
using HelpersStorage = UI.HelpersStorage;

    [UpdateAfter(typeof(DisastersSystem))]
    public class DeadlyColdSystem : SystemBaseSimulation
    {
        private EntityQuery _disasterQuery;
        /// <summary>
        /// Living, non-enemy citizens that have Cold and are not queued for destruction.
        /// </summary>
        private EntityQuery _coldCitizensQuery;
        /// <summary>
        /// The same citizens without Cold, so the two queries split the population with no overlap.
        /// </summary>
        private EntityQuery _warmCitizensQuery;
        /// <summary>
        /// Set on the frame a day starts, then consumed on the next frame to assign Cold; it must
        /// outlive single frames, hence the persistent allocation released in OnDestroy.
        /// </summary>
        private NativeReference<bool> _processDayStartNextFrame;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CustomResourceSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();

            _coldCitizensQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<Citizen>(), ComponentType.ReadOnly<Cold>()},
                None = new[]
                {
                    ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<Enemy>(),
                    ComponentType.ReadOnly<Dead>()
                },
            });

            _warmCitizensQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<Citizen>()},
                None = new[]
                {
                    ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<Enemy>(),
                    ComponentType.ReadOnly<Cold>(),
                    ComponentType.ReadOnly<Dead>()
                }
            });
            
            _processDayStartNextFrame = new NativeReference<bool>(Allocator.Persistent);
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            if (!Enabled)
            {
                Enabled = true;
            }

            // The IsCreated check keeps a second teardown from disposing the reference twice.
            if (_processDayStartNextFrame.IsCreated)
            {
                _processDayStartNextFrame.Dispose();
            }
        }

        [ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            // The system switches itself off when no disaster config exists or no configured
            // disaster is DeadlyCold, so it does no work in sessions without this disaster.
            if (!GameState.DisastersConfig.IsCreated)
            {
                Enabled = false;
                return;
            }

            var containsDeadlyCold = false;

            for (var i = 0; i < GameState.DisastersConfig.disasters.Length; i++)
            {
                if (GameState.DisastersConfig.disasters[i].type != DisasterType.DeadlyCold)
                {
                    continue;
                }

                containsDeadlyCold = true;

                break;
            }

            if (!containsDeadlyCold)
            {
                Enabled = false;
            }
        }

        protected override void OnUpdateSimulation()
        {
            if (!Enabled)
            {
                return;
            }

            // The parallel writer wraps the same change buffer that the single-threaded jobs use,
            // so all their commands end up in one buffer.
            var changeBufferParallel = ChangeCommandBuffer.AsParallelWriter();

            if (HasSingleton<CurrentDisasterSingleton>())
            {
                var checkUtility = CurrentDisasterChecksUtility.Init(this);

                // The day-start job is scheduled first, and the parallel job waits on its handle
                // through Dependency, so the two never write to the buffer at the same time.
                Dependency = ColdDisasterDayStartProcessJob.Schedule(this,
                    _coldCitizensQuery, _warmCitizensQuery,
                    _processDayStartNextFrame, checkUtility,
                    ChangeCommandBuffer,
                    Dependency);
                Dependency = ProcessColdCitizens.ScheduleParallel(this, _coldCitizensQuery, checkUtility, Dependency,
                    changeBufferParallel);
            }

            // The end job runs in its own branch, so on a frame with both current and end
            // singletons it is scheduled after the other two jobs.
            if (HasSingleton<EndDisasterSingleton>())
            {
                Dependency = DeadlyColdEndJob.Schedule(this, _coldCitizensQuery, _warmCitizensQuery,
                    ChangeCommandBuffer, Dependency);
            }
        }

        /// <summary>
        /// Moves citizens between cold and warm so that the number of warm citizens tracks the
        /// resource value, which is treated as one unit per warmed citizen.
        /// </summary>
        [BurstCompile]
        private struct ColdDisasterDayStartProcessJob : IJob
        {
            [ReadOnly] private NativeArray<Entity> _coldCitizensEntitiesRO;
            [ReadOnly] private NativeArray<Entity> _warmCitizensEntitiesRO;
            [ReadOnly] private ComponentDataFromEntity<CustomResourceSingleton> _customResourceSingletonDataRO;
            [ReadOnly] private Entity _customResourceSingletonEntity;
            [ReadOnly] private CurrentDisasterChecksUtility _checkUtility;
            [ReadOnly] private float _elapsedTime;
            private NativeReference<bool> _processDayStartNextFrame;
            private EntityCommandBuffer _changeBuffer;

            public static JobHandle Schedule(SystemBase system, EntityQuery coldCitizensQuery,
                EntityQuery warmCitizensQuery, NativeReference<bool> processDayStartNextFrame,
                CurrentDisasterChecksUtility checkUtility,
                EntityCommandBuffer changeBuffer,
                JobHandle dependency)
            {
                // Entity lists are gathered asynchronously; the job waits on both gathering
                // handles and on the incoming dependency.
                var coldCitizensEntities = coldCitizensQuery.ToEntityArrayAsync(Allocator.TempJob, out var job1);
                var warmCitizensEntities = warmCitizensQuery.ToEntityArrayAsync(Allocator.TempJob, out var job2);
                dependency = new ColdDisasterDayStartProcessJob()
                {
                    _coldCitizensEntitiesRO = coldCitizensEntities,
                    _warmCitizensEntitiesRO = warmCitizensEntities,
                    _elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
                    _checkUtility = checkUtility,
                    _customResourceSingletonDataRO = system.GetComponentDataFromEntity<CustomResourceSingleton>(true),
                    _customResourceSingletonEntity = system.GetSingletonEntity<CustomResourceSingleton>(),
                    _processDayStartNextFrame = processDayStartNextFrame,
                    _changeBuffer = changeBuffer,
                }.Schedule(JobHandle.CombineDependencies(dependency, job1, job2));

                // The arrays are disposed only after the job finishes, by chaining their disposal
                // to its handle.
                coldCitizensEntities.Dispose(dependency);
                warmCitizensEntities.Dispose(dependency);

                return dependency;
            }

            public void Execute()
            {
                if (!_checkUtility.IsCurrentDisaster(DisasterType.DeadlyCold))
                {
                    return;
                }

                var coldCount = _coldCitizensEntitiesRO.Length;
                var commands = new Utility.EntityCommands.CommandBufferCommands(_changeBuffer);

                // On a disaster's final frame the pending flag is cleared and each cold citizen
                // gets a fresh Cold stamped with the current time, and its Cold indicator is
                // removed before the job returns.
                if (_checkUtility.ShouldEndThisFrame())
                {
                    _processDayStartNextFrame.Value = false;
                    
                    for (var i = 0; i < coldCount; i++)
                    {
                        var cold = _coldCitizensEntitiesRO[i];
                        _changeBuffer.AddComponent(cold, new Cold(_elapsedTime));
                        IndicatorsSystems.IndicatorsUtility.RemoveUiIndicator(commands,
                            HelpersStorage.UIIndicatorType.Cold, cold);
                    }

                    return;
                }

                var skinsCount = _customResourceSingletonDataRO[_customResourceSingletonEntity].value;
                var warmCount = _warmCitizensEntitiesRO.Length;
                // Example: 5 resource units, 3 warm and 4 cold give min(max(0, 5 - 3), 4) = 2
                // citizens warmed; with 0 units or no cold citizens, none are warmed.
                var countToWarm = CalculateCountToWarm(coldCount, warmCount, skinsCount);

                // Counting down warms the entries at indices countToWarm-1 to 0 of the cold array,
                // and the local counts are adjusted so the cold step below sees the new split.
                for (var i = countToWarm; i > 0; i--)
                {
                    var warm = _coldCitizensEntitiesRO[i - 1];
                    _changeBuffer.RemoveComponent<Cold>(warm);
                    IndicatorsSystems.IndicatorsUtility.RemoveUiIndicator(commands,
                        HelpersStorage.UIIndicatorType.Cold, warm);
                    warmCount++;
                    coldCount--;
                }

                // Warming runs every frame, but cooling happens only once per day: the day-start
                // frame just raises the flag and returns, and the following frame does the
                // cooling.
                if (!_processDayStartNextFrame.Value)
                {
                    if (_checkUtility.IsDayStart())
                    {
                        _processDayStartNextFrame.Value = true;
                        return;
                    }
                }

                if (!_processDayStartNextFrame.Value)
                {
                    return;
                }

                _processDayStartNextFrame.Value = false;
                
                // Example: 2 cold, 6 warm and 5 units give total 8 and min(max(0, 8 - 5 - 2), 6) =
                // 1, so one warm citizen becomes cold, leaving the warm count equal to the
                // resource.
                var countToCold = CalculateCountToCold(coldCount, warmCount, skinsCount);

                // Citizens warmed earlier this frame are not in the warm array, so only citizens
                // that were already warm can be chosen here.
                for (var i = 0; i < countToCold; i++)
                {
                    var cold = _warmCitizensEntitiesRO[i];
                    _changeBuffer.AddComponent(cold, new Cold(_elapsedTime));
                    IndicatorsSystems.IndicatorsUtility.AddUiIndicator(commands, HelpersStorage.UIIndicatorType.Cold,
                        cold);
                }
            }

            private int CalculateCountToWarm(int coldCount, int warmCount, int skinsCount)
                => math.min(math.max(0, skinsCount - warmCount), coldCount);

            private int CalculateCountToCold(int coldCount, int warmCount, int skinsCount)
            {
                var total = coldCount + warmCount;

                return math.min(math.max(0, total - skinsCount - coldCount), warmCount);
            }
        }

        /// <summary>
        /// Ages each cold citizen once per day and kills it at a random time once its days of cold
        /// reach the configured limit.
        /// </summary>
        [BurstCompile]
        internal struct ProcessColdCitizens : IJobEntityBatch
        {
            [ReadOnly] private ComponentTypeHandle<GhostCitizen> _ghostCitizenHandleRO;
            [ReadOnly] private ComponentTypeHandle<InTraining> _inTrainingHandleRO;
            [ReadOnly] private EntityTypeHandle _entitiesHandleRO;
            [ReadOnly] private CurrentDisasterChecksUtility _checkUtility;
            /// <summary>
            /// The setting daysBeforeDeathForCold, compared against Cold.tick.
            /// </summary>
            [ReadOnly] private int _daysBeforeDeathAfterCold;
            private ThreadRandom _threadRandom;
            private ComponentTypeHandle<Cold> _coldHandleRW;
            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;

            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query,
                CurrentDisasterChecksUtility checksUtility,
                JobHandle dependency, EntityCommandBuffer.ParallelWriter changeBufferParallel)
            {
                var settings = system.GetSingleton<CurrentSettingsSingleton>();
                
                
                dependency = new ProcessColdCitizens()
                {
                    _ghostCitizenHandleRO = system.GetComponentTypeHandle<GhostCitizen>(true),
                    _inTrainingHandleRO = system.GetComponentTypeHandle<InTraining>(true),
                    _entitiesHandleRO = system.GetEntityTypeHandle(),
                    _checkUtility = checksUtility,
                    _daysBeforeDeathAfterCold = settings.globalSettings.data.daysBeforeDeathForCold,
                    _threadRandom = system.GetSingleton<ThreadRandomSingleton>().Random,
                    _coldHandleRW = system.GetComponentTypeHandle<Cold>(),
                    _changeBufferParallel = changeBufferParallel,
                }.ScheduleParallel(query, dependency);

                return dependency;
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                if (!_checkUtility.IsCurrentDisaster(DisasterType.DeadlyCold))
                {
                    return;
                }
                
                // Nothing ages or dies on the disaster's final frame, which matches the day-start
                // job's early return there.
                if (_checkUtility.ShouldEndThisFrame())
                {
                    return;
                }

                var entities = batchInChunk.GetNativeArray(_entitiesHandleRO);
                var data = batchInChunk.GetNativeArray(_coldHandleRW);
                // Ghost and in-training status are checked per chunk, so they apply to every
                // entity in the batch.
                var isGhost = batchInChunk.Has(_ghostCitizenHandleRO);
                var isInTraining = batchInChunk.Has(_inTrainingHandleRO);

                for (var i = 0; i < entities.Length; i++)
                {
                    var cold = data[i];

                    // A deathTime of zero or less means no death has been scheduled yet; once it
                    // is set, tick stops advancing.
                    if (cold.deathTime > 0)
                    {
                        // Citizens in training or ghost chunks keep their scheduled deathTime but
                        // are not killed while that status holds.
                        if (cold.deathTime > 0 && cold.deathTime <= _checkUtility.ElapsedTime &&
                            !isInTraining && !isGhost)
                        {
                            KillCitizen(entities[i], batchIndex);
                        }
                    }
                    else
                    {
                        if (_checkUtility.IsDayStart())
                        {
                            cold.tick++;

                            // Example: with a limit of 3, the third day start sets tick to 3, and
                            // deathTime becomes now plus a random value from zero up to 70% of the
                            // day length (0 to 70 for a 100-second day).
                            if (cold.tick >= _daysBeforeDeathAfterCold)
                            {
                                cold.deathTime = _checkUtility.ElapsedTime +
                                                 _threadRandom.GetRandomRef().NextFloat(0,
                                                     _checkUtility.DayCycleLength * 0.7f);
                            }

                            // The Cold value is written back only on day-start frames, the only
                            // frames where it changes.
                            data[i] = cold;
                        }
                    }
                }
            }

            /// <summary>
            /// Dead removes the citizen from both queries. Example: a 35-second delay gives a move
            /// delay of 20, so DelayedDestroySystem sinks the body during its last 15 seconds.
            /// </summary>
            private void KillCitizen(Entity e, int index)
            {
                ref var random = ref _threadRandom.GetRandomRef();
                _changeBufferParallel.AddComponent(index, e, new Dead(_checkUtility.ElapsedTime));
                var delayBeforeDestroy = random.NextFloat(30f, 40f);
                _changeBufferParallel.AddComponent(index, e, new DelayedDestroy()
                {
                    timeLeft = delayBeforeDestroy,
                    timeDelayBeforeMove = delayBeforeDestroy - 15,
                    undergroundMoveVelocity = 0.5f
                });
            }
        }

        /// <summary>
        /// When a DeadlyCold disaster ends, every cold citizen loses Cold, the resource is spent
        /// and a population update is queued.
        /// </summary>
        [BurstCompile]
        private struct DeadlyColdEndJob : IJob
        {
            [ReadOnly] private NativeArray<Entity> _coldCitizensEntities;
            [ReadOnly] private NativeArray<Entity> _warmCitizensEntities;
            [ReadOnly] private ComponentDataFromEntity<EndDisasterSingleton> _endDisasterSingletonDataRO;
            private Entity _endDisasterSingletonEntity;
            private EntityCommandBuffer _changeBuffer;
            private GameStateSystems.GameStateArchetypesStorage _gameStateArchetypesStorage;
            private ComponentDataFromEntity<CustomResourceSingleton> _customResourceSingletonDataRW;
            private Entity _customResourceSingletonEntity;

            public static JobHandle Schedule(SystemBase system, EntityQuery coldCitizensQuery,
                EntityQuery warmCitizensQuery,
                EntityCommandBuffer changeBuffer,
                JobHandle dependency)
            {
                var coldCitizensEntities = coldCitizensQuery.ToEntityArrayAsync(Allocator.TempJob, out var job1);
                var warmCitizensEntities = warmCitizensQuery.ToEntityArrayAsync(Allocator.TempJob, out var job2);

                dependency = new DeadlyColdEndJob()
                {
                    _coldCitizensEntities = coldCitizensEntities,
                    _warmCitizensEntities = warmCitizensEntities,
                    _endDisasterSingletonDataRO = system.GetComponentDataFromEntity<EndDisasterSingleton>(true),
                    _endDisasterSingletonEntity = system.GetSingletonEntity<EndDisasterSingleton>(),
                    _customResourceSingletonDataRW = system.GetComponentDataFromEntity<CustomResourceSingleton>(),
                    _customResourceSingletonEntity = system.GetSingletonEntity<CustomResourceSingleton>(),
                    _changeBuffer = changeBuffer,
                    _gameStateArchetypesStorage = GameStateSystems.GameStateUpdateTasksUtility.GetArchetypeStorage()
                }.Schedule(JobHandle.CombineDependencies(dependency, job1, job2));

                coldCitizensEntities.Dispose(dependency);
                warmCitizensEntities.Dispose(dependency);
                
                return dependency;
            }

            public void Execute()
            {
                // The end singleton can name another disaster type, and then nothing is changed.
                if (_endDisasterSingletonDataRO[_endDisasterSingletonEntity].type != DisasterType.DeadlyCold)
                {
                    return;
                }

                // This removes Cold from every citizen in one batched command.
                _changeBuffer.RemoveComponent<Cold>(_coldCitizensEntities);

                var totalCount = _coldCitizensEntities.Length + _warmCitizensEntities.Length;
                var customResource = _customResourceSingletonDataRW[_customResourceSingletonEntity];
                // One unit is spent per living citizen, whether warm or cold, clamped at zero: 10
                // units with 4 cold and 3 warm leave 3, and 5 units with 7 citizens leave 0.
                customResource.value = math.max(customResource.value - totalCount, 0);
                _customResourceSingletonDataRW[_customResourceSingletonEntity] = customResource;
                // The resource is written directly through the lookup, while the population
                // game-state update goes through the command buffer.
                _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Population);
            }
        }
    }
}
