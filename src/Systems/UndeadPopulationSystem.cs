/*
 * Spawns undead citizens from active burial grounds on a fixed population tick, and on every frame
 * applies a toggle command that turns auto-convert on or off for selected burial grounds.
 * OnUpdateSimulation refreshes navigation and handles the toggle first, then checks
 * PopulationTickSingleton.tickTime. On the first update of a new game it only sets the timer. On
 * later ticks it schedules UndeadCitizensSpawnJob, capped by free population capacity. That job
 * visits burial grounds in random order and writes spawns into the change command buffer. Citizens
 * from grounds marked sentToConvert are force-moved toward the converter building when one exists
 * and a target point can be found.
 */
namespace Systems
{
    using static ScriptableObjectDefinitions.MissionConfiguration;
    using Unity.Burst;
    using Unity.Collections;
    using Unity.Collections.LowLevel.Unsafe;
    using Unity.Entities;
    using Unity.Jobs;
    using Unity.Mathematics;
    using Unity.Transforms;
    using Utility;
    using Utility.NativeContainers;
    using UtilityMethods = Utility.UtilityMethods;
    using Components;
    using Components.RawComponents;
    using Components.RawComponents.FightComponents;
    using Components.SharedContainerSingletons;
    using Components.SingletonComponents;
    using Components.Structs;
    using GameStateSystems;
    using Navigation = Components.Navigation;
    using UI;

    [Attributes.FactionSystem(GameFaction.Undead)]
    public class UndeadPopulationSystem : SystemBaseSimulation
    {
        private bool _initialRun = true;
        private Navigation _navigationUtility;
        private EntityQuery _burialGroundsQuery;
        private EntityQuery _selectedBurialGroundsQuery;
        private EntityQuery _undeadConvertersQuery;

        [Attributes.ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // The system does not update at all unless a GameRunningSingleton exists.
            RequireSingletonForUpdate<GameRunningSingleton>();

            // Matches finished, working burial grounds: anything still being placed, built,
            // upgraded, destroyed, disabled or out of its source resource is skipped.
            _burialGroundsQuery = this.GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<BurialGroundBase>(), ComponentType.ReadOnly<BuildingBase>(), ComponentType.ReadOnly<Translation>() },
                None = new[] { ComponentType.ReadOnly<CurrentBuildingForConstruction>(), 
                    ComponentType.ReadOnly<BuildingDestroyRequest>(), 
                    ComponentType.ReadOnly<UndeadDisabled>(),
                    ComponentType.ReadOnly<SourceResourceEmpty>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<InUpgrade>()}
            });
            
            // Same filter as _burialGroundsQuery plus Selected, so the auto-convert toggle only
            // touches burial grounds the player has selected.
            _selectedBurialGroundsQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<BurialGroundBase>(), ComponentType.ReadOnly<BuildingBase>(), ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<Selected>() },
                None = new[] { ComponentType.ReadOnly<CurrentBuildingForConstruction>(), 
                    ComponentType.ReadOnly<BuildingDestroyRequest>(), 
                    ComponentType.ReadOnly<UndeadDisabled>(),
                    ComponentType.ReadOnly<SourceResourceEmpty>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<InUpgrade>()}
            });

            // Converters use a looser filter than burial grounds; the spawn job calls
            // GetSingletonEntity on this query, so it expects at most one match.
            _undeadConvertersQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<UndeadConverterBase>(), ComponentType.ReadOnly<BuildingBase>(), ComponentType.ReadOnly<Translation>() },
                None = new[] { ComponentType.ReadOnly<CurrentBuildingForConstruction>(), 
                    ComponentType.ReadOnly<BuildingDestroyRequest>(), 
                    ComponentType.ReadOnly<DelayedDestroy>()}
            });

            _initialRun = true;
            // Created once here and refreshed every frame in OnUpdateSimulation; the spawn job
            // receives a copy of it.
            _navigationUtility = Navigation.Initialize(this);

        }

        [Attributes.ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            // A new game keeps _initialRun true, so its first update only arms the tick timer; a
            // loaded game clears it and waits for the stored tickTime.
            if (GetSingleton<CurrentSettingsSingleton>().isNewGame)
            {
                return;
            }

            _initialRun = false;
        }
        
        [Attributes.ExcludeFromDocs]
        protected override void OnDestroy()
        {
        
        }

        [Attributes.ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // Runs every frame, before the tick check can return early.
            _navigationUtility.Update(this);

            var elapsedTime = GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;

            var populationReceiveTickSingleton = GetSingleton<PopulationTickSingleton>();

            // The toggle command is handled on every frame, not only on population ticks.
            HandleBurialGroundsAutoConvertCommand();

            // Example: tickTime 30 and elapsedTime 25 means the next tick is not due yet, so
            // nothing spawns. The initial run skips this check.
            if (!_initialRun && populationReceiveTickSingleton.tickTime > elapsedTime)
            {
                return;
            }

            // Schedules the next tick relative to now; elapsedTime 30 with populationTick 10 gives
            // tickTime 40.
            populationReceiveTickSingleton.tickTime = elapsedTime + GameState.Settings.missionDifficultyConfiguration.citizensLifecycleConfig.populationTick;
            
            SetSingleton(populationReceiveTickSingleton);

            // The first update of a new game stops here after writing the timer, so the first
            // spawn happens one populationTick later.
            if (_initialRun)
            {
                _initialRun = false;
                return;

            }

            // The spawn limit is free capacity; with max 50 and current 47 it is 3, and zero or
            // negative makes the job exit immediately.
            Dependency = UndeadCitizensSpawnJob.Schedule(this, GameState.CommonState.populationMaxValue - GameState.CommonState.populationValue, _burialGroundsQuery, Dependency, ChangeCommandBuffer);
        }

        private void HandleBurialGroundsAutoConvertCommand()
        {
            // Nothing is scheduled unless the command singleton exists and at least one burial
            // ground is selected.
            if (!HasSingleton<Components.Commands.BuildingCommands.ToggleBurialAutoConvertCommand>() || _selectedBurialGroundsQuery.IsEmptyIgnoreFilter)
            {
                return;
            }

            var commandEntity = GetSingletonEntity<Components.Commands.BuildingCommands.ToggleBurialAutoConvertCommand>();

            // Only a parameter of exactly 1 enables auto-convert; any other value disables it.
            bool parameter = GetComponent<Components.Commands.CommandParameterData>(commandEntity).parameter == 1;

            // The job is chained onto Dependency, so it writes BurialGroundBase after earlier jobs
            // that use it.
            Dependency = HandleBurialGroundsAutoConvertJob.ScheduleParallel(this, Dependency, parameter);
        }

        /// <summary>
        /// Writes the sentToConvert flag on every selected burial ground. The flag is later read by
        /// UndeadCitizensSpawnJob to decide whether new citizens head to the converter.
        /// </summary>
        [BurstCompile]
        internal struct HandleBurialGroundsAutoConvertJob : IJobEntityBatch
        {
            [ReadOnly]
            private GameStateArchetypesStorage _gameStateArchetypesStorage;
            /// <summary>
            /// Obtained without the read-only flag, because Execute writes the changed
            /// BurialGroundBase back into the chunk.
            /// </summary>
            private ComponentTypeHandle<BurialGroundBase> _burialGroundBaseHandleRW;

            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;

            private bool _setAutoConvert;

            public static JobHandle ScheduleParallel(UndeadPopulationSystem system, JobHandle dependency, bool setAutoConvert)
            {
                return new HandleBurialGroundsAutoConvertJob
                {
                    _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _burialGroundBaseHandleRW = system.GetComponentTypeHandle<BurialGroundBase>(),
                    _changeBufferParallel = system.ChangeCommandBuffer.AsParallelWriter(),
                    _setAutoConvert = setAutoConvert
                }.ScheduleParallel(system._selectedBurialGroundsQuery, dependency);
            }

            /// <summary>
            /// Compares each ground's flag with the requested value and writes back only the ones
            /// that differ. It requests one Buildings game-state update per batch, and only when
            /// something actually changed.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var burialGroundsBases = batchInChunk.GetNativeArray(_burialGroundBaseHandleRW);

                var isStateChanged = false;

                for (int i = 0; i < burialGroundsBases.Length; i++)
                {
                    var burialGroundBase = burialGroundsBases[i];

                    //if the state hasn't changed then we don't need to record it
                    if (_setAutoConvert != burialGroundBase.sentToConvert)
                    {
                        burialGroundBase.sentToConvert = _setAutoConvert;
                        burialGroundsBases[i] = burialGroundBase;
                        isStateChanged = true;
                    }
                }

                if (isStateChanged)
                {
                    // batchIndex is passed as the sort key required by the parallel command buffer
                    // writer.
                    _gameStateArchetypesStorage.UpdateGameState(batchIndex, _changeBufferParallel, GameStateUpdateTaskType.Buildings);
                }


            }

        }

        /// <summary>
        /// Runs as a single-threaded job, so the spawn limit, random state and statistics counter
        /// are updated without contention.
        /// </summary>
        [BurstCompile]
        private struct UndeadCitizensSpawnJob : IJob
        {
            [ReadOnly]
            private ComponentDataFromEntity<BurialGroundBase> _burialGroundBaseDataRO;
            [ReadOnly]
            private BufferFromEntity<MaxHousematesModifier> _maxHousematesModifiersBuffersRO;
            [ReadOnly]
            private ComponentDataFromEntity<BuildingBase> _buildingBaseDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<Translation> _translationDataRO;

            [ReadOnly]
            private NativeParallelHashMap<int, Entity> _prefabsMapRO;

            [ReadOnly]
            private UnitSpawnUtility.JobThread _unitSpawnUtilityRO;

            /// <summary>
            /// Snapshot of _burialGroundsQuery taken at schedule time; disposed by a job chained
            /// after this one.
            /// </summary>
            [ReadOnly]
            private NativeArray<Entity> _burialGroundEntitiesArrayRO;


            /// <summary>
            /// Counted down once per spawned citizen; reaching zero ends the job.
            /// </summary>
            [ReadOnly]
            private int _undeadCitizensSpawnLimit;

            [ReadOnly]
            private float _elapsedTimeUnscaled;

            [ReadOnly]
            private GameStateArchetypesStorage _gameStateArchetypesStorage;

            [ReadOnly]
            private Navigation _navigationUtility;

            [ReadOnly]
            private Entity _converterEntity;

            [ReadOnly]
            private GlobalMap _globalMapFriendly;

            /// <summary>
            /// Read, incremented and written back once per spawned citizen, whichever spawn path is
            /// taken.
            /// </summary>
            private NativeReference<UndeadResourcesStatisticContainer> _currentResourcesStatisticContainer;

            private EntityCommandBuffer _changeBuffer;

            /// <summary>
            /// Safety checks are disabled because the heap and map are allocated inside Execute,
            /// not passed in from the main thread.
            /// </summary>
            [NativeDisableContainerSafetyRestriction]
            private NativeHeap<AStarTopLevelNode> _openSet;

            [NativeDisableContainerSafetyRestriction]
            private NativeParallelHashMap<int, AStarTopLevelNode> _closedSet;

            public static JobHandle Schedule(UndeadPopulationSystem system, int undeadCitizensSpawnLimit, EntityQuery burialGroundsQuery, JobHandle dependency, EntityCommandBuffer changeBuffer)
            {
                var currentSettings = system.GetSingleton<CurrentSettingsSingleton>();
                var prefabsMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap;

                // The entity array fills asynchronously; its handle is combined with the input
                // dependency, so the job waits for it.
                var burialGroundEntitiesArray = burialGroundsQuery.ToEntityArrayAsync(Allocator.TempJob, out var entityQueryDependency);

                var globalMapFriendly = SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapFriendlySingleton>(system);
                dependency = SharedNativeContainersUtility.GetReadDependency<GlobalMapFriendlySingleton>(system, dependency);

                // _converterEntity becomes Entity.Null when no converter matches, which later
                // disables every send-to-convert path.
                dependency = new UndeadCitizensSpawnJob
                {
                    _burialGroundBaseDataRO = system.GetComponentDataFromEntity<BurialGroundBase>(true),
                    _maxHousematesModifiersBuffersRO = system.GetBufferFromEntity<MaxHousematesModifier>(true),
                    _buildingBaseDataRO = system.GetComponentDataFromEntity<BuildingBase>(true),
                    _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
                    _prefabsMapRO = prefabsMap,
                    _unitSpawnUtilityRO = UnitSpawnUtility.JobThread.Init(system, prefabsMap, currentSettings),
                    _burialGroundEntitiesArrayRO = burialGroundEntitiesArray,
                    _undeadCitizensSpawnLimit = undeadCitizensSpawnLimit,
                    _elapsedTimeUnscaled = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTimeUnscaled,
                    _changeBuffer = changeBuffer,
                    _globalMapFriendly = globalMapFriendly,
                    _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _navigationUtility = system._navigationUtility,
                    _converterEntity = system._undeadConvertersQuery.IsEmptyIgnoreFilter ? Entity.Null : system._undeadConvertersQuery.GetSingletonEntity(),
                    _currentResourcesStatisticContainer = GameState.CurrentUndeadResourcesStatisticRef
                }.Schedule(JobHandle.CombineDependencies(dependency, entityQueryDependency));

                // Disposing through the dependency frees the array only after the spawn job
                // finishes.
                dependency = burialGroundEntitiesArray.Dispose(dependency);
                SharedNativeContainersUtility.AddReadDependency<GlobalMapFriendlySingleton>(system, dependency);

                return dependency;
            }

            public void Execute()
            {
                // Early exit also skips the game-state update requests issued at the end of
                // Execute.
                if (_burialGroundEntitiesArrayRO.Length == 0 || _undeadCitizensSpawnLimit <= 0)
                {
                    return;
                }

                // The A* sets are allocated on first use with Temp allocation and are
                // cleared before each region search.
                if (!_openSet.IsCreated)
                {
                    _openSet = new NativeHeap<AStarTopLevelNode>(10, Allocator.Temp);
                }

                if (!_closedSet.IsCreated)
                {
                    _closedSet = new NativeParallelHashMap<int, AStarTopLevelNode>(10, Allocator.Temp);
                }

                // The list copy lets burial grounds be removed as they are drawn, while the
                // read-only source array stays untouched.
                var allBurialGrounds = new NativeList<Entity>(_burialGroundEntitiesArrayRO.Length, Allocator.Temp);
                allBurialGrounds.CopyFrom(_burialGroundEntitiesArrayRO);


                // The cast truncates, so the seed changes once per whole second of unscaled time;
                // elapsed 12.7 gives index 13.
                var rnd = Random.CreateFromIndex((uint)(_elapsedTimeUnscaled + 1f));

                while (allBurialGrounds.Length > 0)
                {
                    // Drawing a random index and swap-removing it visits each ground once in
                    // random order; from [A,B,C], taking index 0 leaves [C,B].
                    int index = rnd.NextInt(0, allBurialGrounds.Length);

                    var burialGround = allBurialGrounds[index];

                    allBurialGrounds.RemoveAtSwapBack(index);

                    var burialGroundBase = _burialGroundBaseDataRO[burialGround];

                    ref var burialGroundData = ref burialGroundBase.value.Value;


                    var position = _translationDataRO[burialGround].Value;

                    // The bonus is the largest modifier, not the sum; values 2, 5 and 3 give 5,
                    // and no buffer or only non-positive values leave 0.
                    var bonus = 0;
                    if (_maxHousematesModifiersBuffersRO.HasComponent(burialGround))
                    {
                        for (int i = 0; i < _maxHousematesModifiersBuffersRO[burialGround].Length; i++)
                        {
                            if (bonus < _maxHousematesModifiersBuffersRO[burialGround][i].Value)
                            {
                                bonus = _maxHousematesModifiersBuffersRO[burialGround][i].Value;
                            }
                        }
                    }

                    // Spawns at the first free map position near the ground when one is found,
                    // otherwise at the building's own translation.
                    if (_globalMapFriendly.GetFirstFreePosition(position.xz, out var point))
                    {
                        position.xz = point;
                    }

                    // The area id of the spawn point later restricts the converter target search
                    // to the same area.
                    var areaId = _globalMapFriendly.GetAreaIdByPosition(position.xz);

                    // Example: bornCount 3, bonus 2 and remaining limit 4 give 4 citizens from
                    // this ground.
                    int bornCount = math.min(burialGroundData.bornCount + bonus, _undeadCitizensSpawnLimit);
                    for (int i = 0; i < bornCount; i++)
                    {
                        // A prefab key is drawn per citizen from the ground's list and resolved
                        // through the prefab map.
                        var citizenEntity = _prefabsMapRO[burialGroundData.prefabs[rnd.NextInt(0, burialGroundData.prefabs.Length)]];


                        // When a target at the converter is found, the citizen is marked
                        // UndeadCitizen with a converter reference and force-moved there in defend
                        // state. Otherwise it is spawned with different spawn flags and no target.
                        if (ProcessSendToConvert(ref rnd, burialGroundBase, position, areaId, out var targetPoint))
                        {
                            var spawnedCitizenEntity = _unitSpawnUtilityRO.Spawn(burialGround, citizenEntity, position, quaternion.identity, false, false, false, _changeBuffer, ref rnd);

                            _changeBuffer.AddComponent(spawnedCitizenEntity, new UndeadCitizen { converterReference = _converterEntity });

                            _changeBuffer.AddComponent<ToInside>(spawnedCitizenEntity);

                            _changeBuffer.AddComponent<InForceMove>(spawnedCitizenEntity);

                            _changeBuffer.AddComponent(spawnedCitizenEntity, InDefend.Null);

                            // The agent target and status come back as components and are set on
                            // the new entity, so its movement starts at targetPoint.
                            _navigationUtility.ForceRequest(targetPoint, out var agentTarget, out var agentStatus);

                            _changeBuffer.SetComponent(spawnedCitizenEntity, agentTarget);
                            _changeBuffer.SetComponent(spawnedCitizenEntity, agentStatus);

                            _changeBuffer.AddComponent(spawnedCitizenEntity, new UnitFightState(Utility.EnumsStorage.UnitFightStates.InDefend | Utility.EnumsStorage.UnitFightStates.InForceMove));
                        }
                        else
                        {
                            _unitSpawnUtilityRO.Spawn(burialGround, citizenEntity, position, quaternion.identity, true, true, false, _changeBuffer, ref rnd);
                        }

                        var statisticContainer = _currentResourcesStatisticContainer.Value;
                        statisticContainer.zombiesByBurial++;
                        _currentResourcesStatisticContainer.Value = statisticContainer;

                        // The limit is shared across all burial grounds, so later grounds in the
                        // random order may spawn fewer citizens or none.
                        _undeadCitizensSpawnLimit--;

                        if (_undeadCitizensSpawnLimit <= 0)
                        {
                            // Same three update requests as at the end of Execute; this early
                            // return would otherwise skip them.
                            _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Units);
                            _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Resources);
                            _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Population);

                            return;
                        }
                    }
                }

                // Reached when every burial ground was visited before the limit ran out.
                _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Units);
                _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Resources);
                _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Population);
            }

            /// <summary>
            /// Returns false when the ground is not sent to convert, no converter exists, no target
            /// point is found, the target is within 0.5 units (squared distance 0.25), or no free
            /// position exists in the unit's area. Example: an offset of (0.3, 0.3) has squared
            /// length 0.18, so it returns false.
            /// </summary>
            private bool ProcessSendToConvert(ref Random random, BurialGroundBase burialGround, float3 position, int unitAreaId, out float2 targetPoint)
            {
                targetPoint = float2.zero;

                if (!burialGround.sentToConvert || _converterEntity == Entity.Null)
                {
                    return false;
                }

                // Only the converter's map bounds are used, to find where the citizen should walk.
                var converterBuildingBase = _buildingBaseDataRO[_converterEntity];

                if (!GetClosestPoint(position.xz, converterBuildingBase, ref random, out targetPoint))
                {
                    return false;
                }

                if (math.lengthsq(targetPoint - position.xz) <= 0.25f)
                {
                    return false;
                }

                return _globalMapFriendly.GetFirstFreePosition(targetPoint, out targetPoint, unitAreaId);
            }

            /// <summary>
            /// First tries the closest point on the converter's padded rectangle, if a straight
            /// grid line to it is free. Otherwise it starts from a random connected edge midpoint,
            /// then runs a region path search from the unit's region for each connected edge.
            /// </summary>
            bool GetClosestPoint(float2 targetPoint, BuildingBase buildingBase, ref Random rnd, out float2 point)
            {
                point = 0f;

                var mapBounds = buildingBase.currentMapWorldBounds;
                var targetAreaId = _globalMapFriendly.GetAreaIdByPosition(targetPoint);
                // The mask has one entry per building side; the four-step loop below indexes it
                // alongside the edge points and edge region ids.
                var haveHorizontalConnections = _globalMapFriendly.GetBuildingEdgePoints(mapBounds, out var middleEdgePoints, out var middleEdgeRegionIds, out var buildingEdgeRegionIds, targetAreaId);

                // No connected side means the building cannot be reached from the unit's area, so
                // no target is produced.
                if (!math.any(haveHorizontalConnections))
                {
                    return false;
                }

                // The bounds are padded by 0.25 on every side; bounds (10,10,14,12) become the
                // rectangle (9.75,9.75) to (14.25,12.25).
                var closestPoint = UtilityMethods.ClosestPointOnRect((float2)mapBounds.xy - 0.25f, (float2)mapBounds.zw + 0.25f, targetPoint);
                if (_globalMapFriendly.GridTraversalFree(targetPoint, closestPoint))
                {
                    point = closestPoint;

                    return true;
                }

                // This random connected midpoint is the fallback when no path search below reports
                // a result.
                point = middleEdgePoints.GetRandomByBoolMask(haveHorizontalConnections, ref rnd);


                var unitRegionId = _globalMapFriendly.GetRegionIdByPosition(targetPoint);


                var minEdgeLength = int.MaxValue;

                // The open and closed sets are cleared on every pass, including skipped sides.
                // minEdgeLength is carried by ref through all four searches, and a later
                // successful side overwrites the point from an earlier one.
                for (int i = 0; i < 4; i++)
                {
                    _openSet.Clear();
                    _closedSet.Clear();

                    if (haveHorizontalConnections[i])
                    {
                        var buildingEdgeRegionId = buildingEdgeRegionIds[i];
                        UtilityMethods.FindRegionsPath(ref minEdgeLength, _globalMapFriendly.Regions, _globalMapFriendly.Links, _closedSet, _openSet, unitRegionId, buildingEdgeRegionId, out var result);

                        if (result)
                        {
                            point = middleEdgePoints[i];
                        }
                    }
                }

                // Returns true even if no region search succeeded, keeping the random edge
                // midpoint chosen above.
                return true;
            }
        }
    }
}
