/*
 * Turns worker time at producer buildings into collected resources while the game runs, drains any
 * linked resource source, and switches that source to an empty state once it runs low. The system
 * picks out producing buildings with an entity query and schedules one Burst job in parallel over
 * them. Before scheduling it takes the write dependency on the shared global map and a read
 * dependency on the permanent modifiers, and it registers the resulting job handle back with both.
 * For each building, the job scans the worker slots and checks each eligible worker's elapsed work
 * time against the production threshold. When a worker reaches it, the job records the catch on
 * that worker and deducts it from the source. When the source can no longer cover another catch,
 * the job removes or replaces the source view, flags the building and updates the map cells.
 * Structural changes go through command buffers keyed by batch index; only source amounts and map
 * cell flags are written directly.
 */
using Attributes;
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Structs;
using ScriptableObjectDefinitions;
using Systems.ComponentSystemGroups;
using Systems.GameStateSystems;
using Systems.IndicatorsSystems;
using Systems.WorkersDeliverySystems;
using UI.HelpersStorage;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.EntityCommands;
using Debug = UnityEngine.Debug;
using EnumsStorage = Utility.EnumsStorage;
using NativeContainers = Utility.NativeContainers;

namespace Systems.ResourceSystems
{
    [UpdateInGroup(typeof(ResourceProducingGroup))]
    public class ResourceProduceSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Matches buildings that have a position, producer data and a worker slot buffer. It
        /// leaves out buildings that are under construction, being upgraded or destroyed, already
        /// out of source resource, or that produce by themselves.
        /// </summary>
        private EntityQuery _producersQuery;
        /// <summary>
        /// Persistent copy of the rotation table, so the Burst job can compare source rotations
        /// against entries 1 and 3; it is released in OnDestroy.
        /// </summary>
        private NativeArray<quaternion> _rotations;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            _producersQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<Translation>(),
                    ComponentType.ReadOnly<ProducerBase>(),
                    ComponentType.ReadOnly<WorkerPlace>()
                },
                None = new[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<SourceResourceEmpty>(), 
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<InConstruction>(), 
                    ComponentType.ReadOnly<SelfProducer>(), 
                    ComponentType.ReadOnly<InUpgrade>(), 
                    
                }
            });
            // Together with the query requirement below, the system skips its update unless the
            // game is running, a session clock exists and at least one producer matches.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
            RequireForUpdate(_producersQuery);
            // Allocated once for the system's lifetime instead of each frame; the job only reads
            // it.
            _rotations = new NativeArray<quaternion>(Constants.Rotations, Allocator.Persistent);
        }

        protected override void OnDestroy()
        {
            // The guard keeps Dispose from being called on an array that was never allocated.
            if (_rotations.IsCreated)
            {
                _rotations.Dispose();
            }
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // Production stops as soon as a win or lose state exists, so no resources are
            // collected after the game has ended.
            if (HasSingleton<WinLoseSingleton>())
            {
                return;
            }
            // The job writes the full cell map directly, so it must run after every earlier writer
            // or reader of the global map. Requesting the write dependency before scheduling
            // guarantees that order.
            var globalMap =
                SharedNativeContainersUtility.GetContainer<NativeContainers.GlobalMap, GlobalMapFriendlySingleton>(
                    this);
            Dependency = SharedNativeContainersUtility.GetWriteDependency<GlobalMapFriendlySingleton>(this, Dependency);
            // The change buffer receives component edits, instantiations and progress bar
            // destruction; the destroy buffer receives only the removal of source views and source
            // entities.
            Dependency = ResourceProduceJob.ScheduleParallel(this, Dependency, _producersQuery, globalMap,
                ChangeCommandBuffer.AsParallelWriter(), DestroyCommandBuffer.AsParallelWriter());
            // Registering the job handle makes later users of the global map wait for this job's
            // cell writes.
            SharedNativeContainersUtility.AddWriteDependency<GlobalMapFriendlySingleton>(this, Dependency);
        }

        /// <summary>
        /// Processes one batch of producer buildings. All lookups are read-only except the resource
        /// source amounts and the cell map, which the job writes in place from parallel batches.
        /// </summary>
        [BurstCompile]
        internal struct ResourceProduceJob : IJobEntityBatch
        {
            [ReadOnly] private EntityTypeHandle _entitiesHandleRO;
            [ReadOnly] private BufferTypeHandle<WorkerPlace> _workerPlaceHandleRO;
            [ReadOnly] private BufferTypeHandle<ProduceSpeedModifier> _produceSpeedModifierHandleRO;
            [ReadOnly] private ComponentTypeHandle<ProducerBase> _producerBaseHandleRO;
            [ReadOnly] private ComponentTypeHandle<ResourceSourceReference> _resourceSourceReferenceHandleRO;
            [ReadOnly] private BufferFromEntity<LinkedEntityGroup> _linkedEntityGroupBufferRO;

            /// <summary>
            /// Parallel writes are allowed here so that source amounts can be decreased straight
            /// away instead of through a command buffer.
            /// </summary>
            [NativeDisableParallelForRestriction]
            private ComponentDataFromEntity<ResourceSource> _resourceSourceDataRW;
            [ReadOnly] private ComponentDataFromEntity<CurrentDisasterSingleton> _currentDisasterSingletonDataRO;
            [ReadOnly] private ComponentDataFromEntity<ProgressBarReference> _progressBarReferenceDataRO;
            [ReadOnly] private ComponentDataFromEntity<WorkerCatchResource> _workerCatchResourceDataRO;
            [ReadOnly] private ComponentDataFromEntity<ResourceSourceBase> _resourceSourceBaseDataRO;
            [ReadOnly] private ComponentDataFromEntity<IndicatorReference> _indicatorReferenceDataRO;
            [ReadOnly] private ComponentDataFromEntity<EnvironmentPrefab> _environmentPrefabDataRO;
            [ReadOnly] private ComponentDataFromEntity<IndicatorViewType> _indicatorViewTypeDataRO;
            [ReadOnly] private ComponentDataFromEntity<DelayedDestroy> _delayedDestroyDataRO;
            [ReadOnly] private ComponentDataFromEntity<WorkerProcess> _workerProcessDataRO;
            [ReadOnly] private ComponentDataFromEntity<Translation> _translationDataRO;
            [ReadOnly] private ComponentDataFromEntity<Rotation> _rotationDataRO;
            [ReadOnly] private ComponentDataFromEntity<IsInside> _isInsideDataRO;
            [ReadOnly] private ComponentDataFromEntity<InFear> _inFearDataRO;
            [ReadOnly] private ComponentDataFromEntity<Cold> _coldDataRO;
            [ReadOnly] private ComponentDataFromEntity<Dead> _deadDataRO;
            [ReadOnly] private ComponentDataFromEntity<BerryPicker> _berryPickerDataRO;
            [ReadOnly] private ComponentDataFromEntity<Woodcutter> _woodCutterDataRO;
            [ReadOnly] private ComponentDataFromEntity<StoneCutter> _stoneCutterDataRO;
            [ReadOnly] private ComponentDataFromEntity<Steelmaker> _steelmakerDataRO;
            [ReadOnly] private ComponentDataFromEntity<Forester> _foresterDataRO;
            [ReadOnly] private ComponentDataFromEntity<Fisher> _fisherDataRO;
            [ReadOnly] private ComponentDataFromEntity<Farmer> _farmerDataRO;
            [ReadOnly] private ComponentDataFromEntity<SoulBlacksmith> _soulBlacksmithDataRO;

            [ReadOnly] private BuildingProcessVisualsUtility _buildingProcessVisualsUtility;
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;

            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
            [ReadOnly] private NativeArray<quaternion> _rotations;
            [ReadOnly] private PermanentModifiers _permanentModifiers;
            /// <summary>
            /// Session time captured at scheduling time. Every worker in the batch measures its
            /// work duration against this one value.
            /// </summary>
            [ReadOnly] private float _elapsedTime;
            /// <summary>
            /// Half of the full map size in cells, passed to the global map bound helpers together
            /// with the full size and the cell size.
            /// </summary>
            [ReadOnly] private int _fullMapCellSizeHalf;
            [ReadOnly] private int _fullMapCellSize;
            [ReadOnly] private int _cellSize;

            /// <summary>
            /// Multiplier that replaces the neutral 1 for workers carrying the Cold component.
            /// </summary>
            [ReadOnly] private float _workSpeedModifierForCold;

            /// <summary>
            /// Entity.Null when no disaster singleton exists; every drought check tests for that
            /// first, so the lookup is never made on a missing entity.
            /// </summary>
            [ReadOnly] private Entity _currentDisasterSingletonEntity;
            /// <summary>
            /// Global map cell flags, changed in place when a source is emptied. It is safe to
            /// order only because of the write dependency taken by the system.
            /// </summary>
            [NativeDisableParallelForRestriction] private NativeArray<EnumsStorage.GlobalMapCellFlags> _fullCellMap;
            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;
            private EntityCommandBuffer.ParallelWriter _destroyBufferParallel;


            /// <summary>
            /// Builds the job from the system's current handles, lookups and singletons, and
            /// schedules it after the given dependency. It requires the session time, settings and
            /// prefab map singletons to exist, because GetSingleton is used for each of them.
            /// </summary>
            public static JobHandle ScheduleParallel(ResourceProduceSystem system, JobHandle dependency,
                EntityQuery query, NativeContainers.GlobalMap globalMap,
                EntityCommandBuffer.ParallelWriter commandBuffer, EntityCommandBuffer.ParallelWriter destroyBuffer)
            {
                PermanentModifiers permanentModifiers =
                    SharedNativeContainersUtility.GetContainer<PermanentModifiers,
                        PermanentModifiersSingleton>(system);
                // The permanent modifiers are shared, so the job has to wait for their pending
                // writers before it reads work speed modifiers.
                dependency = SharedNativeContainersUtility.GetReadDependency<PermanentModifiersSingleton>(system,
                    dependency);
                ResourceProduceJob job = new ResourceProduceJob
                {
                    _entitiesHandleRO = system.GetEntityTypeHandle(),
                    _workerPlaceHandleRO = system.GetBufferTypeHandle<WorkerPlace>(true),
                    _produceSpeedModifierHandleRO = system.GetBufferTypeHandle<ProduceSpeedModifier>(true),
                    _producerBaseHandleRO = system.GetComponentTypeHandle<ProducerBase>(true),
                    _resourceSourceReferenceHandleRO = system.GetComponentTypeHandle<ResourceSourceReference>(true),

                    _linkedEntityGroupBufferRO = system.GetBufferFromEntity<LinkedEntityGroup>(true),
                    _resourceSourceDataRW = system.GetComponentDataFromEntity<ResourceSource>(),
                    _currentDisasterSingletonDataRO = system.GetComponentDataFromEntity<CurrentDisasterSingleton>(true),
                    _progressBarReferenceDataRO = system.GetComponentDataFromEntity<ProgressBarReference>(true),
                    _workerCatchResourceDataRO = system.GetComponentDataFromEntity<WorkerCatchResource>(true),
                    _resourceSourceBaseDataRO = system.GetComponentDataFromEntity<ResourceSourceBase>(true),
                    _indicatorReferenceDataRO = system.GetComponentDataFromEntity<IndicatorReference>(true),
                    _environmentPrefabDataRO = system.GetComponentDataFromEntity<EnvironmentPrefab>(true),
                    _indicatorViewTypeDataRO = system.GetComponentDataFromEntity<IndicatorViewType>(true),
                    _delayedDestroyDataRO = system.GetComponentDataFromEntity<DelayedDestroy>(true),
                    _workerProcessDataRO = system.GetComponentDataFromEntity<WorkerProcess>(true),
                    _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
                    _rotationDataRO = system.GetComponentDataFromEntity<Rotation>(true),
                    _isInsideDataRO = system.GetComponentDataFromEntity<IsInside>(true),
                    _inFearDataRO = system.GetComponentDataFromEntity<InFear>(true),
                    _coldDataRO = system.GetComponentDataFromEntity<Cold>(true),
                    _deadDataRO = system.GetComponentDataFromEntity<Dead>(true),

                    _berryPickerDataRO = system.GetComponentDataFromEntity<BerryPicker>(true),
                    _woodCutterDataRO = system.GetComponentDataFromEntity<Woodcutter>(true),
                    _stoneCutterDataRO = system.GetComponentDataFromEntity<StoneCutter>(true),
                    _steelmakerDataRO = system.GetComponentDataFromEntity<Steelmaker>(true),
                    _foresterDataRO = system.GetComponentDataFromEntity<Forester>(true),
                    _fisherDataRO = system.GetComponentDataFromEntity<Fisher>(true),
                    _farmerDataRO = system.GetComponentDataFromEntity<Farmer>(true),
                    _soulBlacksmithDataRO = system.GetComponentDataFromEntity<SoulBlacksmith>(true),

                    _elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
                    _fullMapCellSizeHalf = globalMap.MapFullCellSize / 2,
                    _fullMapCellSize = globalMap.MapFullCellSize,
                    _cellSize = globalMap.CellSize,
                    _workSpeedModifierForCold = system.GetSingleton<CurrentSettingsSingleton>().globalSettings.data.workSpeedModifierForCold,
                    _currentDisasterSingletonEntity = system.HasSingleton<CurrentDisasterSingleton>()
                        ? system.GetSingletonEntity<CurrentDisasterSingleton>()
                        : Entity.Null,
                    _buildingProcessVisualsUtility = BuildingProcessVisualsUtility.Initialize(system),
                    _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _prefabsMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap,
                    _rotations = system._rotations,
                    _permanentModifiers = permanentModifiers,

                    _fullCellMap = globalMap.FullCellMap,
                    _changeBufferParallel = commandBuffer,
                    _destroyBufferParallel = destroyBuffer
                };
                dependency = job.ScheduleParallel(query, dependency);
                // Registers this job as a reader, so later writers of the permanent modifiers wait
                // until it has finished.
                SharedNativeContainersUtility.AddReadDependency<PermanentModifiersSingleton>(system, dependency);
                return dependency;
            }

            /// <summary>
            /// For each building in the batch, works out its production speed factor and hands the
            /// building to ProcessProducerBuilding. ProduceSpeedModifier buffers and
            /// ResourceSourceReference are optional on the archetype, so both are checked for
            /// presence per chunk.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                NativeArray<Entity> entitiesNativeArray = batchInChunk.GetNativeArray(_entitiesHandleRO);
                NativeArray<ProducerBase> producerBasesNativeArray =
                    batchInChunk.GetNativeArray(_producerBaseHandleRO);
                BufferAccessor<WorkerPlace> workerPlaceBufferAccessor =
                    batchInChunk.GetBufferAccessor(_workerPlaceHandleRO);
                NativeArray<ResourceSourceReference> resourceSourceReferenceNativeArray =
                    batchInChunk.GetNativeArray(_resourceSourceReferenceHandleRO);
                BufferAccessor<ProduceSpeedModifier> produceSpeedModifiersBufferAccessor =
                    batchInChunk.GetBufferAccessor(_produceSpeedModifierHandleRO);
                // One wrapper is made per batch and shared by all buildings in it, so indicator
                // commands use the same batch index as the sort key.
                var changeBufferParallelCommands = new CommandBufferParallelCommands(_changeBufferParallel, batchIndex);

                for (int i = 0; i < entitiesNativeArray.Length; i++)
                {
                    // The factor starts at 1, and each modifier value is added to it. For example,
                    // modifiers 0.2 and -0.1 give 1.1, and an absent buffer leaves 1.
                    float produceSpeedFactor = 1;
                    if (produceSpeedModifiersBufferAccessor.Length > 0)
                    {
                        for (int j = 0; j < produceSpeedModifiersBufferAccessor[i].Length; j++)
                        {
                            produceSpeedFactor += produceSpeedModifiersBufferAccessor[i][j].Value;
                        }
                    }

                    // When the chunk has no source reference, a default reference is passed; its
                    // Entity.Null source makes ProcessResourceSource skip any source bookkeeping.
                    ProcessProducerBuilding(batchIndex, entitiesNativeArray[i],
                        producerBasesNativeArray[i], produceSpeedFactor,
                        workerPlaceBufferAccessor[i], changeBufferParallelCommands,
                        resourceSourceReferenceNativeArray.Length > 0
                            ? resourceSourceReferenceNativeArray[i]
                            : new ResourceSourceReference());
                }
            }

            /// <summary>
            /// Runs every eligible worker of one building and keeps the building's drought
            /// indicator in line with the current disaster. It turns the building's working visuals
            /// on or off, and when the source has run out it stops all workers at the building.
            /// </summary>
            private void ProcessProducerBuilding(int batchIndex, Entity buildingEntity, ProducerBase producer,
                float produceSpeedFactor, DynamicBuffer<WorkerPlace> workerPlace,
                CommandBufferParallelCommands changeBufferParallelCommands,
                ResourceSourceReference sourceReference)
            {
                // The producer settings live in a blob, and each worker's check reads this one
                // copy.
                ProducerBaseData producerBase = producer.value.Value;
                bool notEnoughResource = false;
                bool hasNoWorkers = true;
                EnumsStorage.CitizenType workerTypeCalculated = EnumsStorage.CitizenType.Unemployed;
                // The loop stops early once a worker empties the source, so later slots are not
                // credited with resource the source no longer holds.
                for (int i = 0; i < workerPlace.Length; i++)
                {
                    Entity workerEntity = workerPlace[i].Worker;
                    // Workers that are not inside, not working, already carrying a catch,
                    // frightened, dead or about to be destroyed count neither as present nor as
                    // producing.
                    if (!ValidWorker(workerEntity))
                    {
                        continue;
                    }

                    hasNoWorkers = false;
                    {
                        // The profession is taken from the first eligible worker that has any of
                        // these tags. After that it is never changed, even if later workers have a
                        // different tag. Until a tagged worker is found it stays Unemployed, and
                        // that value is what reaches ProcessWorker and the work speed modifier
                        // lookup.
                        if (workerTypeCalculated == EnumsStorage.CitizenType.Unemployed)
                        {
                            if (_berryPickerDataRO.HasComponent(workerEntity))
                            {
                                workerTypeCalculated = EnumsStorage.CitizenType.BerryPicker;
                            }
                            else if (_woodCutterDataRO.HasComponent(workerEntity))
                            {
                                workerTypeCalculated = EnumsStorage.CitizenType.Woodcutter;
                            }
                            else if (_foresterDataRO.HasComponent(workerEntity))
                            {
                                workerTypeCalculated = EnumsStorage.CitizenType.Forester;
                            }
                            else if (_stoneCutterDataRO.HasComponent(workerEntity))
                            {
                                workerTypeCalculated = EnumsStorage.CitizenType.StoneCutter;
                            }
                            else if (_steelmakerDataRO.HasComponent(workerEntity))
                            {
                                workerTypeCalculated = EnumsStorage.CitizenType.Steelmaker;
                            }
                            else if (_fisherDataRO.HasComponent(workerEntity))
                            {
                                workerTypeCalculated = EnumsStorage.CitizenType.Fisher;
                            }
                            else if (_farmerDataRO.HasComponent(workerEntity))
                            {
                                workerTypeCalculated = EnumsStorage.CitizenType.Farmer;
                            }
                            else if (_soulBlacksmithDataRO.HasComponent(workerEntity))
                            {
                                workerTypeCalculated = EnumsStorage.CitizenType.SoulBlacksmith;
                            }
                        }
                    }
                    // Passes the profession found so far, so a worker processed before any tagged
                    // worker is seen gets the Unemployed modifier.
                    ProcessWorker(batchIndex, buildingEntity, workerPlace[i].Worker, producerBase,
                        sourceReference,
                        produceSpeedFactor, workerTypeCalculated,
                        changeBufferParallelCommands, ref notEnoughResource);
                    if (notEnoughResource)
                    {
                        break;
                    }

                }
                // Computed once per building after the worker loop. ProcessWorker repeats the same
                // test for each worker.
                bool hasDroughtAndPestilence =
                    _currentDisasterSingletonEntity != Entity.Null &&
                    _currentDisasterSingletonDataRO[_currentDisasterSingletonEntity].type ==
                    DisasterType.DroughtAndPestilence;

                // The indicator is checked among the building's linked entities, so adding or
                // removing it is only recorded when its state actually differs from the disaster
                // state.
                bool hasIndicator = _indicatorReferenceDataRO.HasComponent(buildingEntity) &&
                                    IndicatorsUtility.HasIndicatorBuilding(
                                        EnumsStorage.IndicatorType.DroughtAndPestilence,
                                        _indicatorReferenceDataRO[buildingEntity],
                                        _linkedEntityGroupBufferRO, _indicatorViewTypeDataRO);
                // Only food producers react to drought and pestilence; other resource types never
                // get or lose this indicator here.
                if (producerBase.type == EnumsStorage.ResourceType.Food)
                {
                    if (hasDroughtAndPestilence && !hasIndicator)
                    {
                        IndicatorsUtility.AddIndicator(changeBufferParallelCommands,
                            EnumsStorage.IndicatorType.DroughtAndPestilence, buildingEntity);
                        IndicatorsUtility.AddUiIndicator(changeBufferParallelCommands,
                            UIIndicatorType.DroughtAndPestilence, buildingEntity);
                    }
                    else if (!hasDroughtAndPestilence && hasIndicator)
                    {
                        // The indicator is cleared once the disaster is over or has changed to
                        // another type.
                        IndicatorsUtility.RemoveIndicator(changeBufferParallelCommands,
                            EnumsStorage.IndicatorType.DroughtAndPestilence, buildingEntity);
                        IndicatorsUtility.RemoveUiIndicator(changeBufferParallelCommands,
                            UIIndicatorType.DroughtAndPestilence, buildingEntity);
                    }
                }

                // The working visuals stay on only when at least one eligible worker exists and a
                // food producer is not hit by drought.
                if (hasNoWorkers || (producerBase.type == EnumsStorage.ResourceType.Food && hasDroughtAndPestilence))
                {
                    _buildingProcessVisualsUtility.Disable(buildingEntity, _changeBufferParallel, batchIndex);
                }
                else
                {
                    _buildingProcessVisualsUtility.Enable(buildingEntity, _changeBufferParallel, batchIndex);
                }

                // Most calls end here. The cleanup below runs only when a worker's catch has left
                // the source below one more catch.
                if (!notEnoughResource)
                {
                    return;
                }
                // WorkerProcess removal is recorded for the worker in every slot, including
                // workers skipped as ineligible, so nobody keeps working at a building whose
                // source is exhausted.
                for (int i = 0; i < workerPlace.Length; i++)
                {
                    _changeBufferParallel.RemoveComponent<WorkerProcess>(batchIndex, workerPlace[i].Worker);
                }
            }

            /// <summary>
            /// A worker qualifies only if it has a position, is inside, is in a work process, and
            /// has none of the destroy, death, carried catch or fear markers. Because a finished
            /// worker gets WorkerCatchResource, it drops out of this check until that component is
            /// removed.
            /// </summary>
            private bool ValidWorker(Entity workerEntity)
            {
                return _translationDataRO.HasComponent(workerEntity) && _isInsideDataRO.HasComponent(workerEntity) &&
                       _workerProcessDataRO.HasComponent(workerEntity) &&
                       !_delayedDestroyDataRO.HasComponent(workerEntity) && !_deadDataRO.HasComponent(workerEntity) &&
                       !_workerCatchResourceDataRO.HasComponent(workerEntity) &&
                       !_inFearDataRO.HasComponent(workerEntity);
            }


            /// <summary>
            /// Decides whether one worker has worked long enough for a catch. If so, it hands the
            /// deduction to ProcessResourceSource and turns the worker into a carrier of the
            /// produced amount.
            /// </summary>
            private void ProcessWorker(int batchIndex, Entity buildingEntity, Entity workerEntity,
                ProducerBaseData producerBase, ResourceSourceReference sourceReference, float produceFactor,
                EnumsStorage.CitizenType workerTypeCalculated,
                CommandBufferParallelCommands changeBufferParallelCommands,
                ref bool notEnoughResource)
            {
                // Under drought and pestilence a food worker is set to a static idle animation and
                // produces nothing. Its work start time is left unchanged.
                if (producerBase.type == EnumsStorage.ResourceType.Food &&
                    _currentDisasterSingletonEntity != Entity.Null &&
                    _currentDisasterSingletonDataRO[_currentDisasterSingletonEntity].type ==
                    DisasterType.DroughtAndPestilence)
                {
                    WorkersUtility.SetWorkerIdleType(workerEntity, EnumsStorage.AnimationType.Static, _changeBufferParallel, batchIndex, false, false, _elapsedTime);
                    return;
                }
                WorkerProcess workerProcess = _workerProcessDataRO[workerEntity];
                float workSpeedModifier = _permanentModifiers.GetWorkSpeedModifier(workerTypeCalculated);
                // A cold worker's rate is multiplied by the cold setting, and everyone else's by
                // 1.
                float coldModifier = _coldDataRO.HasComponent(workerEntity) ? _workSpeedModifierForCold : 1f;
                // Work done is the elapsed time multiplied by the building speed, the speed
                // factor, the profession modifier and the cold modifier. For example, 10 seconds
                // at speed 0.5 with factor 1.2 and both modifiers 1 gives 6, which reaches a
                // minimum of 5. With a cold modifier of 0.5 it gives 3, which does not.
                bool hasProduced = (_elapsedTime - workerProcess.workStartTime) * producerBase.produceSpeed *
                                   produceFactor * workSpeedModifier * coldModifier >=
                                   producerBase.minimumProduceCount;
                // Called before the catch is recorded. It may set notEnoughResource, which makes
                // ProcessProducerBuilding stop its worker loop after this worker.
                ProcessResourceSource(batchIndex, buildingEntity, sourceReference, producerBase,
                    changeBufferParallelCommands, ref hasProduced, ref notEnoughResource);


                if (!hasProduced)
                {
                    return;
                }

                // Each completed catch queues a game state update task.
                _gameStateArchetypesStorage.UpdateGameState(batchIndex, _changeBufferParallel,
                    GameStateUpdateTaskType.Other);
                // Removing WorkerProcess and adding WorkerCatchResource hands the worker over from
                // working to carrying. The catch is always exactly the minimum produce count,
                // however far the work value went past it.
                _changeBufferParallel.RemoveComponent<WorkerProcess>(batchIndex, workerEntity);
                _changeBufferParallel.AddComponent(batchIndex, workerEntity, new WorkerCatchResource
                {
                    type = producerBase.type,
                    count = producerBase.minimumProduceCount
                });
                // Unlike the drought branch, this idle call passes true as its first flag.
                WorkersUtility.SetWorkerIdleType(workerEntity, EnumsStorage.AnimationType.Static, _changeBufferParallel, batchIndex, true, false, _elapsedTime);
            }

            /// <summary>
            /// Deducts one catch from the building's linked source and either updates its progress
            /// bar or, if the source cannot cover another catch, runs the emptying step. Buildings
            /// without a source, or with a reference to an entity lacking ResourceSource, produce
            /// without any deduction.
            /// </summary>
            private void ProcessResourceSource(int batchIndex, Entity buildingEntity,
                ResourceSourceReference sourceReference, ProducerBaseData producerBase,
                CommandBufferParallelCommands changeBufferParallelCommands, ref bool hasProduced,
                ref bool notEnoughResource)
            {
                if (!hasProduced)
                {
                    return;
                }

                if (sourceReference.sourceReference == Entity.Null ||
                    !_resourceSourceDataRW.HasComponent(sourceReference.sourceReference))
                {
                    return;
                }

                Entity sourceEntity = sourceReference.sourceReference;
                ResourceSource sourceRefData = _resourceSourceDataRW[sourceEntity];
                // The catch is deducted only if the source can cover it. For example, an amount of
                // 12 with a minimum of 5 leaves 7.
                if (sourceRefData.currentAmount >= producerBase.minimumProduceCount)
                {
                    sourceRefData.currentAmount -= producerBase.minimumProduceCount;
                    _resourceSourceDataRW[sourceEntity] = sourceRefData;
                }
                else
                {
                    // If the source holds less than one catch here, its amount stays unchanged and
                    // the error is logged; the worker still receives the catch.
                    Debug.LogError(
                        $"Not enough resource in source! Somehow emptying process wasn't run yet! Amount:{sourceRefData.currentAmount} Produce count:{producerBase.minimumProduceCount}");
                }

                // Emptying happens as soon as the remainder cannot cover another catch, not when
                // it reaches zero. For example, 7 with a minimum of 5 leaves 2 after the next
                // catch, which triggers emptying.
                if (sourceRefData.currentAmount < producerBase.minimumProduceCount)
                {
                    notEnoughResource = true;
                    RunResourceSourceEmptying(batchIndex, buildingEntity, producerBase,
                        sourceEntity, changeBufferParallelCommands);
                }
                else
                {
                    // The bar is updated only while the source stays usable; the emptying branch
                    // removes the bar or the whole source instead.
                    RefreshResourcePairBar(batchIndex, sourceEntity, sourceRefData.currentAmount);
                }
            }

            /// <summary>
            /// Handles a source that can no longer give a full catch. When the source has an empty
            /// view prefab and a current view, that view is swapped for the empty prefab; otherwise
            /// the whole source entity is destroyed. In both cases the building is flagged as
            /// having an empty source and the map cells and indicators are updated by resource
            /// type.
            /// </summary>
            private void RunResourceSourceEmptying(int batchIndex, Entity buildingEntity,
                ProducerBaseData producerBase, Entity sourceEntity,
                CommandBufferParallelCommands changeBufferParallelCommands)
            {
                ResourceSourceBase sourceRefBase = _resourceSourceBaseDataRO[sourceEntity];
                int emptyView = sourceRefBase.value.Value.emptyView;
                Entity previousView = _resourceSourceDataRW[sourceEntity].resourceView;
                // A positive emptyView is the key of the empty prefab in the prefab map. Zero, a
                // negative value, or a source without a view falls through to destroying the
                // source.
                if (emptyView > 0 && previousView != Entity.Null)
                {
                    _destroyBufferParallel.DestroyEntity(batchIndex,
                        previousView);

                    _changeBufferParallel.AddComponent<IsEmptySource>(batchIndex,
                        sourceEntity);

                    // The position and rotation are read from the old view now, before the destroy
                    // buffer plays back, so the empty view takes exactly its place.
                    Entity emptySourceEntity =
                        _changeBufferParallel.Instantiate(batchIndex,
                            _prefabsMap[emptyView]);

                    _changeBufferParallel.SetComponent(batchIndex,
                        emptySourceEntity,
                        _translationDataRO[previousView]);

                    _changeBufferParallel.SetComponent(batchIndex,
                        emptySourceEntity,
                        _rotationDataRO[previousView]);

                    // The empty view is parented to the source entity, so the source stays in
                    // place and now shows the empty model.
                    _changeBufferParallel.AddComponent<LocalToParent>(batchIndex,
                        emptySourceEntity);

                    _changeBufferParallel.AddComponent(batchIndex, emptySourceEntity,
                        new Parent {Value = sourceEntity});
                    // An empty source no longer shows a fill bar, so the bar entity and the
                    // reference to it are removed together.
                    if (_progressBarReferenceDataRO.HasComponent(sourceEntity))
                    {
                        Entity barEntity = _progressBarReferenceDataRO[sourceEntity].Bar;
                        _changeBufferParallel.DestroyEntity(batchIndex, barEntity);
                        _changeBufferParallel.RemoveComponent<ProgressBarReference>(batchIndex, sourceEntity);
                    }
                }
                else
                {
                    // Without an empty view, the source entity itself is destroyed through the
                    // destroy buffer.
                    _destroyBufferParallel.DestroyEntity(batchIndex, sourceEntity);
                }

                _gameStateArchetypesStorage.UpdateGameState(batchIndex, _changeBufferParallel,
                    GameStateUpdateTaskType.Other);
                _buildingProcessVisualsUtility.Disable(buildingEntity, _changeBufferParallel, batchIndex);
                // Removing the reference and adding SourceResourceEmpty takes the building out of
                // this system's query from then on, so it is not processed again until those
                // components change.
                _changeBufferParallel.RemoveComponent<ResourceSourceReference>(batchIndex,
                    buildingEntity);
                _changeBufferParallel.AddComponent<SourceResourceEmpty>(batchIndex, buildingEntity);
                // Food sources clear the FishResource flag on their footprint, while stone and
                // iron sources set the EmptySource flag; each also gets its matching indicator and
                // UI indicator.
                switch (producerBase.type)
                {
                    case EnumsStorage.ResourceType.Food:
                        SetCellMapValue(EnumsStorage.GlobalMapCellFlags.FishResource, sourceEntity, false);
                        IndicatorsUtility.AddIndicator(changeBufferParallelCommands,
                            EnumsStorage.IndicatorType.NoFood, buildingEntity);
                        IndicatorsUtility.AddUiIndicator(changeBufferParallelCommands, UIIndicatorType.NoFood,
                            buildingEntity);
                        break;
                    case EnumsStorage.ResourceType.Stone:
                        SetCellMapValue(EnumsStorage.GlobalMapCellFlags.EmptySource, sourceEntity, true);
                        IndicatorsUtility.AddIndicator(changeBufferParallelCommands,
                            EnumsStorage.IndicatorType.NoStone, buildingEntity);
                        IndicatorsUtility.AddUiIndicator(changeBufferParallelCommands, UIIndicatorType.NoStone,
                            buildingEntity);
                        break;
                    case EnumsStorage.ResourceType.Iron:
                        SetCellMapValue(EnumsStorage.GlobalMapCellFlags.EmptySource, sourceEntity, true);
                        IndicatorsUtility.AddIndicator(changeBufferParallelCommands,
                            EnumsStorage.IndicatorType.NoIron, buildingEntity);
                        IndicatorsUtility.AddUiIndicator(changeBufferParallelCommands, UIIndicatorType.NoIron,
                            buildingEntity);
                        break;
                    // Other resource types are not expected to have a source; for them only the
                    // error is logged, with no map or indicator change.
                    default:
                        Debug.LogError($"Trying to emptying {producerBase.type} which is not intended to have source!");
                        break;
                }
            }

            /// <summary>
            /// Sets or clears the given flag on every global map cell covered by the source's
            /// footprint, centred on its position. The footprint is rotated according to the
            /// source's rotation.
            /// </summary>
            private void SetCellMapValue(EnumsStorage.GlobalMapCellFlags clearMask, Entity sourceEntity, bool set)
            {
                float3 sourcePos = _translationDataRO[sourceEntity].Value;
                EnvironmentPrefab environmentPrefab = _environmentPrefabDataRO[sourceEntity];
                // The footprint size in cells, read from the environment prefab blob, is converted
                // to half-extents in world units. For example, a footprint of (2, 4) with a cell
                // size of 1 gives half-extents of (1, 2).
                float2 halfCellSize = (float2) environmentPrefab.value.Value.cellSize * _cellSize / 2;
                quaternion rotationSource = _rotationDataRO[sourceEntity].Value;
                // When the rotation matches table entry 1 or 3, the x and y half-extents are
                // swapped, so (1, 2) becomes (2, 1). Any other rotation keeps the original order.
                if (rotationSource.RotationEquals(_rotations[1]) || rotationSource.RotationEquals(_rotations[3]))
                {
                    float tempCellSize = halfCellSize.x;
                    halfCellSize.x = halfCellSize.y;
                    halfCellSize.y = tempCellSize;
                }

                // The bounds use the x and z position, so the map is treated as the horizontal
                // plane, and min and max span the whole footprint.
                var min = sourcePos.xz - halfCellSize;
                var max = sourcePos.xz + halfCellSize;
                // The parameter is named clearMask but is also used as the flag to set; the set
                // argument alone decides the direction.
                if (set)
                {
                    NativeContainers.GlobalMap.SetCellMaskForBound(min, max, _fullMapCellSizeHalf, _fullMapCellSize,
                        _cellSize, clearMask, _fullCellMap);
                }
                else
                {
                    NativeContainers.GlobalMap.UnsetCellMaskForBound(min, max, _fullMapCellSizeHalf, _fullMapCellSize,
                        _cellSize, clearMask, _fullCellMap);
                }
            }

            /// <summary>
            /// Updates the source's progress bar to the share of its maximum amount that remains;
            /// sources without a bar are skipped.
            /// </summary>
            private void RefreshResourcePairBar(int batchIndex, Entity sourceEntity, float currentAmount)
            {
                if (!_progressBarReferenceDataRO.HasComponent(sourceEntity))
                {
                    return;
                }

                Entity barEntity = _progressBarReferenceDataRO[sourceEntity].Bar;
                ResourceSourceBase sourceRefBase = _resourceSourceBaseDataRO[sourceEntity];
                // The fill is the current amount divided by the maximum, clamped to 0 to 1. For
                // example, 7 of 20 gives 0.35.
                _changeBufferParallel.SetComponent(batchIndex, barEntity,
                    new BarFillPercent
                        {Value = math.clamp(currentAmount / sourceRefBase.maxTotalAmount, 0, 1)});
            }
        }
    }
}
