/*
 * Turns every worker matched by the scheduled query back into an unemployed citizen and undoes
 * everything its job left behind. Each batch first builds a CurrentInfo with chunk-wide flags and
 * a single worker type. It then refills the per-entity fields for each worker and runs
 * ProcessWorkerRemove's fixed sequence of steps. Almost every change is queued on the command
 * buffer, so components the steps remove can still be read from CurrentInfo until playback. The
 * WorkerPlace buffers and the global map are the exception: they are written directly while the
 * job runs.
 */
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Systems.GameStateSystems;
using Systems.IndicatorsSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.EnumsStorage;
using Utility.EntityCommands;
using Utility.NativeContainers;
using Random = Unity.Mathematics.Random;
using static Systems.WorkersDeliverySystems.WorkersUtility;

namespace Systems.WorkersDistribution
{
    [BurstCompile]
    public struct WorkersCleanupJob : IJobEntityBatch
    {
        /// <summary>
        /// Resolves the corpse prefab on the calling thread, fills every handle and lookup from the
        /// system, and schedules one job over workersToResetQuery that runs after dependency. The
        /// returned handle must be completed before commandBuffer is played back.
        /// </summary>
        public static JobHandle Schedule(SystemBaseSimulation system, JobHandle dependency,EntityQuery workersToResetQuery, float elapsedTime, 
            ThreadRandom random, GameStateArchetypesStorage gameStateArchetypesStorage, GlobalMap globalMap, 
            EntityCommandBuffer commandBuffer, in CitizensViewUtility viewUtility, in BuildingProcessVisualsUtility buildingProcessVisualsUtility, Navigation navigationUtility)
        {
            // The settings store a key to the corpse view, and prefabsMap turns that key into the
            // prefab entity that DropCorpseOnGround instantiates.
            var prefabsMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap;
            var currentsettings = system.GetSingleton<CurrentSettingsSingleton>();
            var corpsePrefab = prefabsMap[currentsettings.globalSettings.data.corpseViewPrefab];

            // Schedule, not ScheduleParallel, so the query's batches run one after another on a
            // single thread.
            return new WorkersCleanupJob
            {
                _entityHandleRO = system.GetEntityTypeHandle(),
                _workerCatchResourceHandleRO = system.GetComponentTypeHandle<WorkerCatchResource>(true),
                _workShopWorkerHandleRO = system.GetComponentTypeHandle<WorkShopWorker>(true),
                _workerProcessHandleRO = system.GetComponentTypeHandle<WorkerProcess>(true),
                _workerTargetHandleRO = system.GetComponentTypeHandle<WorkerTarget>(true),
                _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                _berryPickerHandleRO = system.GetComponentTypeHandle<BerryPicker>(true),
                _graveDiggerHandleRO = system.GetComponentTypeHandle<Gravedigger>(true),
                _woodCutterHandleRO = system.GetComponentTypeHandle<Woodcutter>(true),
                _stoneCutterHandleRO = system.GetComponentTypeHandle<StoneCutter>(true),
                _researcherHandleRO = system.GetComponentTypeHandle<Researcher>(true),
                _steelmakerHandleRO = system.GetComponentTypeHandle<Steelmaker>(true),
                _soulBlacksmithHandleRO = system.GetComponentTypeHandle<SoulBlacksmith>(true),
                _innKeeperHandleRO = system.GetComponentTypeHandle<InnKeeper>(true),
                _isInsideHandleRO = system.GetComponentTypeHandle<IsInside>(true),
                _toInsideHandleRO = system.GetComponentTypeHandle<ToInside>(true),
                _foresterHandleRO = system.GetComponentTypeHandle<Forester>(true),
                _builderHandleRO = system.GetComponentTypeHandle<Builder>(true),
                _farmerHandleRO = system.GetComponentTypeHandle<Farmer>(true),
                _doctorHandleRO = system.GetComponentTypeHandle<Doctor>(true),
                _fisherHandleRO = system.GetComponentTypeHandle<Fisher>(true),
                _workerHandleRO = system.GetComponentTypeHandle<Worker>(true),
                _isDeadHandleRO = system.GetComponentTypeHandle<Dead>(true),
                
                _constructionWorkCollectorDataRW = system.GetComponentDataFromEntity<ConstructionWorkCollector>(),
                _corpseReserveDataRW = system.GetComponentDataFromEntity<CorpseReserve>(),
                _stoneReserveDataRW = system.GetComponentDataFromEntity<StoneReserve>(),
                _foodReserveDataRW = system.GetComponentDataFromEntity<FoodReserve>(),
                _woodReserveDataRW = system.GetComponentDataFromEntity<WoodReserve>(),
                _ironReserveDataRW = system.GetComponentDataFromEntity<IronReserve>(),
                _gatheringAnimationDataDataRO = system.GetComponentDataFromEntity<GatheringAnimationData>(true),
                _playingAudioSourceDataRO = system.GetComponentDataFromEntity<PlayingAudioSource>(true),
                _inConstructionDataRO = system.GetComponentDataFromEntity<InConstruction>(true),
                _producerBaseDataRO = system.GetComponentDataFromEntity<ProducerBase>(true),
                _buildingBaseDataRO = system.GetComponentDataFromEntity<BuildingBase>(true),
                _hospitalBaseDataRO = system.GetComponentDataFromEntity<HospitalBase>(true),
                _selectedDataRO = system.GetComponentDataFromEntity<Selected>(true),
                _reservedDataRO = system.GetComponentDataFromEntity<Reserved>(true),
                _citizenDataRO = system.GetComponentDataFromEntity<Citizen>(true),
                
                _commandBuffer = commandBuffer,
                _workerPlaceBuffer = system.GetBufferFromEntity<WorkerPlace>(false),
                _viewUtility = viewUtility,
                _random = random,
                _buildingProcessVisualsUtility = buildingProcessVisualsUtility,
                _gameStateArchetypesStorage = gameStateArchetypesStorage,
                _globalMap = globalMap,
                _layers = LayersConstantsUtility.Init(),
                _corpsePrefab = corpsePrefab,
                _elapsedTime = elapsedTime,
                _navigationUtility = navigationUtility
            }.Schedule(workersToResetQuery, dependency);
        }
        
        /// <summary>
        /// Read-only chunk handles. The marker types are only tested with Has to work out the
        /// chunk's worker type and state. Entity, Worker, Translation, WorkerTarget and
        /// WorkerCatchResource are also read as per-entity arrays.
        /// </summary>
        [ReadOnly] private EntityTypeHandle _entityHandleRO;
        [ReadOnly] private ComponentTypeHandle<WorkerCatchResource> _workerCatchResourceHandleRO;
        [ReadOnly] private ComponentTypeHandle<WorkShopWorker> _workShopWorkerHandleRO;
        [ReadOnly] private ComponentTypeHandle<WorkerProcess> _workerProcessHandleRO;
        [ReadOnly] private ComponentTypeHandle<WorkerTarget> _workerTargetHandleRO;
        [ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;
        [ReadOnly] private ComponentTypeHandle<BerryPicker> _berryPickerHandleRO;
        [ReadOnly] private ComponentTypeHandle<Gravedigger> _graveDiggerHandleRO;
        [ReadOnly] private ComponentTypeHandle<Woodcutter> _woodCutterHandleRO;
        [ReadOnly] private ComponentTypeHandle<StoneCutter> _stoneCutterHandleRO;
        [ReadOnly] private ComponentTypeHandle<Researcher> _researcherHandleRO;
        [ReadOnly] private ComponentTypeHandle<Steelmaker> _steelmakerHandleRO;
        [ReadOnly] private ComponentTypeHandle<SoulBlacksmith> _soulBlacksmithHandleRO;
        [ReadOnly] private ComponentTypeHandle<InnKeeper> _innKeeperHandleRO;
        [ReadOnly] private ComponentTypeHandle<IsInside> _isInsideHandleRO;
        [ReadOnly] private ComponentTypeHandle<ToInside> _toInsideHandleRO;
        [ReadOnly] private ComponentTypeHandle<Forester> _foresterHandleRO;
        [ReadOnly] private ComponentTypeHandle<Builder> _builderHandleRO;
        [ReadOnly] private ComponentTypeHandle<Farmer> _farmerHandleRO;
        [ReadOnly] private ComponentTypeHandle<Doctor> _doctorHandleRO;
        [ReadOnly] private ComponentTypeHandle<Fisher> _fisherHandleRO;
        [ReadOnly] private ComponentTypeHandle<Worker> _workerHandleRO;
        [ReadOnly] private ComponentTypeHandle<Dead> _isDeadHandleRO;
        
        /// <summary>
        /// Writable reserve lookups handed to ProcessWorkerReserveRemove, which takes them back off
        /// a worker's target.
        /// </summary>
        private ComponentDataFromEntity<ConstructionWorkCollector> _constructionWorkCollectorDataRW;
        private ComponentDataFromEntity<CorpseReserve> _corpseReserveDataRW;
        private ComponentDataFromEntity<StoneReserve> _stoneReserveDataRW;
        private ComponentDataFromEntity<FoodReserve> _foodReserveDataRW;
        private ComponentDataFromEntity<WoodReserve> _woodReserveDataRW;
        private ComponentDataFromEntity<IronReserve> _ironReserveDataRW;
        
        /// <summary>
        /// Read-only lookups for components on other entities: the worker's building, its target
        /// and the worker's own Citizen and audio data.
        /// </summary>
        [ReadOnly] private ComponentDataFromEntity<GatheringAnimationData> _gatheringAnimationDataDataRO;
        [ReadOnly] private ComponentDataFromEntity<PlayingAudioSource> _playingAudioSourceDataRO;
        [ReadOnly] private ComponentDataFromEntity<InConstruction> _inConstructionDataRO;
        [ReadOnly] private ComponentDataFromEntity<ProducerBase> _producerBaseDataRO;
        [ReadOnly] private ComponentDataFromEntity<BuildingBase> _buildingBaseDataRO;
        [ReadOnly] private ComponentDataFromEntity<HospitalBase> _hospitalBaseDataRO;
        [ReadOnly] private ComponentDataFromEntity<Selected> _selectedDataRO;
        [ReadOnly] private ComponentDataFromEntity<Reserved> _reservedDataRO;
        [ReadOnly] private ComponentDataFromEntity<Citizen> _citizenDataRO;
        
        private EntityCommandBuffer _commandBuffer;
        /// <summary>
        /// Opened for writing because RemoveFromWorkerBuildingBuffer edits the building's worker
        /// slots in place, not through the command buffer.
        /// </summary>
        private BufferFromEntity<WorkerPlace> _workerPlaceBuffer;
        private CitizensViewUtility _viewUtility;
        /// <summary>
        /// Supplies the per-thread Random used for corpse yaw and the choice of exit point.
        /// </summary>
        private ThreadRandom _random;
        /// <summary>
        /// Passed by reference when target cells are unreserved, so the job writes the map's cell
        /// flags directly.
        /// </summary>
        private GlobalMap _globalMap;
        private LayersConstantsUtility _layers;

        [ReadOnly] private BuildingProcessVisualsUtility _buildingProcessVisualsUtility;
        [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
        [ReadOnly] private Entity _corpsePrefab;
        /// <summary>
        /// Time at which the job was scheduled, stamped on dropped corpses and on idle animation
        /// state.
        /// </summary>
        [ReadOnly] private float _elapsedTime;
        [ReadOnly] private Navigation _navigationUtility;

        /// <summary>
        /// Per-batch scratch state. The readonly flags and the worker type are fixed from the chunk
        /// archetype once per batch. The other fields are overwritten for each entity by
        /// InitPerEntityData before the removal steps read them.
        /// </summary>
        private struct CurrentInfo
        {
            public CommandBufferCommands ChangeBufferCommands;
            private Entity _workerEntity;
            private Entity _workerTarget;
            private float2 _workerTargetPosition;
            private Entity _workerBuildingEntity;
            private float2 _worldPosition;
            private ResourceType _catchResourceType;
            private int _catchResourceCount;
            private bool _isConsumingProducer;
            
            
            private readonly bool _hasTarget;
            private readonly bool _isInside;
            private readonly bool _toInside;
            private readonly bool _isDead;
            private readonly bool _catchResource;
            private readonly bool _hasWorkProcess;
            private readonly CitizenType _workerTypeCalculated;

            public Entity WorkerEntity => _workerEntity;
            public Entity WorkerTarget => _workerTarget;
            public float2 WorkerTargetPosition => _workerTargetPosition;
            public Entity WorkerBuildingEntity => _workerBuildingEntity;
            public float2 Position => _worldPosition;
            public int CatchResourceCount => _catchResourceCount;
            public bool HasTarget => _hasTarget;
            public bool IsInside => _isInside;
            public bool ToInside => _toInside;
            public bool IsDead => _isDead;
            public bool CatchResource => _catchResource;
            public bool HasWorkProcess => _hasWorkProcess;
            public bool IsConsumingProducer => _isConsumingProducer;
            
            public ResourceType CatchResourceType => _catchResourceType;
            public CitizenType WorkerTypeCalculated => _workerTypeCalculated;
            
            /// <summary>
            /// Chunk-wide facts are computed once here because every entity in a chunk shares one
            /// archetype. Per-entity fields start at neutral values until InitPerEntityData fills
            /// them.
            /// </summary>
            public CurrentInfo(ref WorkersCleanupJob jobData, ArchetypeChunk batchInChunk)
            {
                ChangeBufferCommands = new CommandBufferCommands(jobData._commandBuffer);
                
                _isDead = batchInChunk.Has(jobData._isDeadHandleRO);
                _isInside = batchInChunk.Has(jobData._isInsideHandleRO);
                _toInside = batchInChunk.Has(jobData._toInsideHandleRO);
                _hasWorkProcess = batchInChunk.Has(jobData._workerProcessHandleRO);
                _hasTarget = batchInChunk.Has(jobData._workerTargetHandleRO);
                _catchResource = batchInChunk.Has(jobData._workerCatchResourceHandleRO);
                
                _workerEntity = Entity.Null;
                _workerBuildingEntity = Entity.Null;
                _workerTarget = Entity.Null;
                _workerTargetPosition = float2.zero;
                _worldPosition = float2.zero;
                _catchResourceType = ResourceType.Food;
                _workerTypeCalculated = CitizenType.Unemployed;
                _catchResourceCount = 0;
                _isConsumingProducer = false;
                
                // Worker types are tested in a fixed order and the first match wins. A chunk
                // carrying both Farmer and Builder counts as Farmer, since Farmer is tested first,
                // so only the Farmer marker gets removed. With no match the type stays Unemployed,
                // and the type-based cleanup in ProcessReserves does nothing.
                if (batchInChunk.Has(jobData._berryPickerHandleRO))
                {
                    _workerTypeCalculated = CitizenType.BerryPicker;
                    return;
                }
                if (batchInChunk.Has(jobData._graveDiggerHandleRO))
                {
                    _workerTypeCalculated = CitizenType.Gravedigger;
                    return;
                }
                if (batchInChunk.Has(jobData._woodCutterHandleRO))
                {
                    _workerTypeCalculated = CitizenType.Woodcutter;
                    return;
                }
                if (batchInChunk.Has(jobData._farmerHandleRO))
                {
                    _workerTypeCalculated = CitizenType.Farmer;
                    return;
                }
                if (batchInChunk.Has(jobData._builderHandleRO))
                {
                    _workerTypeCalculated = CitizenType.Builder;
                    return;
                }
                if (batchInChunk.Has(jobData._doctorHandleRO))
                {
                    _workerTypeCalculated = CitizenType.Doctor;
                    return;
                }
                if (batchInChunk.Has(jobData._fisherHandleRO))
                {
                    _workerTypeCalculated = CitizenType.Fisher;
                    return;
                }
                if (batchInChunk.Has(jobData._foresterHandleRO))
                {
                    _workerTypeCalculated = CitizenType.Forester;
                    return;
                }
                if (batchInChunk.Has(jobData._researcherHandleRO))
                {
                    _workerTypeCalculated = CitizenType.Researcher;
                    return;
                }
                if (batchInChunk.Has(jobData._steelmakerHandleRO))
                {
                    _workerTypeCalculated = CitizenType.Steelmaker;
                    return;
                }
                if (batchInChunk.Has(jobData._soulBlacksmithHandleRO))
                {
                    _workerTypeCalculated = CitizenType.SoulBlacksmith;
                    return;
                }
                if (batchInChunk.Has(jobData._stoneCutterHandleRO))
                {
                    _workerTypeCalculated = CitizenType.StoneCutter;
                    return;
                }
                if (batchInChunk.Has(jobData._innKeeperHandleRO))
                {
                    _workerTypeCalculated = CitizenType.InnKeeper;
                    return;
                }
                if (batchInChunk.Has(jobData._workShopWorkerHandleRO))
                {
                    _workerTypeCalculated = CitizenType.WorkShopWorker;
                    return;
                }
            }

            /// <summary>
            /// Copies one worker's data into the scratch struct. When the chunk has no WorkerTarget
            /// or WorkerCatchResource, Execute passes default values, so the target is Entity.Null
            /// and the carried count is 0.
            /// </summary>
            public void InitPerEntityData(ref WorkersCleanupJob jobData, Entity workerEntity, float2 worldPosition, Worker workerData, WorkerCatchResource catchData, WorkerTarget workerTarget)
            {
                _catchResourceType = catchData.type;
                _catchResourceCount = catchData.count;
                _workerEntity = workerEntity;
                _workerTarget = workerTarget.target;
                _workerTargetPosition = workerTarget.point;
                _worldPosition = worldPosition;
                _workerBuildingEntity = workerData.workerBuilding;
                // A building counts as consuming only if it has ProducerBase and its blob data
                // sets requireAnotherResourceForProduce. That flag decides whether the wood and
                // iron shortage indicators are cleared.
                _isConsumingProducer = jobData._producerBaseDataRO.HasComponent(_workerBuildingEntity) && jobData._producerBaseDataRO[_workerBuildingEntity].value.Value.requireAnotherResourceForProduce;
            }
        }
        
        public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
        {
            // One shared random state per batch, taken by reference so each draw advances it.
            ref var random = ref _random.GetRandomRef();
            CurrentInfo data = new CurrentInfo(ref this, batchInChunk);
            
            var entityCache = batchInChunk.GetNativeArray(_entityHandleRO);
            var workerCache = batchInChunk.GetNativeArray(_workerHandleRO);
            var workerPositionsCache = batchInChunk.GetNativeArray(_translationHandleRO);
            // GetNativeArray returns an empty array for a component the chunk lacks, which is why
            // the loop checks Length before indexing these two. Worker and Translation are indexed
            // directly, so every entity in the query must have them.
            var workerTargetCache = batchInChunk.GetNativeArray(_workerTargetHandleRO);
            var catchResourceCache = batchInChunk.GetNativeArray(_workerCatchResourceHandleRO);

            for (int i = 0, chunkEntityCount = entityCache.Length; i != chunkEntityCount; i++)
            {
                WorkerTarget target = workerTargetCache.Length > 0 ? workerTargetCache[i] : default;
                WorkerCatchResource catchResource = catchResourceCache.Length > 0 ? catchResourceCache[i] : default;
                // Only x and z of the position are kept. Later steps work on the map's 2D plane.
                data.InitPerEntityData(ref this, entityCache[i], workerPositionsCache[i].Value.xz, workerCache[i], catchResource, target);
                ProcessWorkerRemove(ref data, ref random);
            }
        }

        #region Removing_Logic

        /// <summary>
        /// The order matters. The building's worker slots are read and edited first, so the counts
        /// before and after removal drive the paused indicator. Reserves are released after the
        /// component removals are queued, but they still read the cached target, which stays valid
        /// because nothing has played back yet.
        /// </summary>
        private void ProcessWorkerRemove(ref CurrentInfo data, ref Random random)
        {
            RemoveFromWorkerBuildingBuffer(ref data);
            ApplyUnemployedWorkerState(ref data);
            MoveWorkerOutside(ref data, ref random);
            StopWorker(ref data);
            ProcessReserves(ref data, ref random);
            StopAudio(ref data);
        }

        /// <summary>
        /// Audio stopping is requested through a task component, and only for workers that
        /// currently have a playing source.
        /// </summary>
        private void StopAudio(ref CurrentInfo data)
        {
            if(_playingAudioSourceDataRO.HasComponent(data.WorkerEntity))
            {
                _commandBuffer.AddComponent<ClearPlayingAudioSourceTask>(data.WorkerEntity);
            }
        }

        /// <summary>
        /// Works in three stages. First the job marker is removed, along with any cleanup tied to
        /// the job type. If the worker had no target, it stops there. Otherwise a carried load
        /// releases the matching reserve on the target. A worker carrying nothing releases its
        /// job-specific reservation instead.
        /// </summary>
        private void ProcessReserves(ref CurrentInfo data, ref Random random)
        {
            switch (data.WorkerTypeCalculated)
            {
                case CitizenType.Forester:
                    RemoveWorkerType<Forester>(ref data);
                    if (data.HasTarget)
                    {
                        // Foresters reserve a map cell rather than an entity, so the cell at the
                        // cached target point has its Reserved flag cleared.
                        RemoveCellReserves(ref data);
                    }
                    break;
                case CitizenType.Builder:
                    RemoveWorkerType<Builder>(ref data);
                    // A new entity carrying the trigger is created for each removed builder,
                    // whether or not it had a target.
                    _commandBuffer.AddComponent<Systems.IndicatorsSystems.TriggerRadiusIndicatorBuilders>(_commandBuffer.CreateEntity());
                    if (data.HasTarget)
                    {
                        RemoveReserves<ConstructionWorkCollector>(ref data,1, _constructionWorkCollectorDataRW);
                    }
                    break;
                case CitizenType.Gravedigger:
                    RemoveWorkerType<Gravedigger>(ref data);
                    if (data.CatchResource)
                    {
                        // A gravedigger removed while carrying leaves its corpse where it stood.
                        DropCorpseOnGround(ref data, ref random, _corpsePrefab);
                    }
                    break;
                case CitizenType.Woodcutter:
                    RemoveWorkerType<Woodcutter>(ref data);
                    break;
                case CitizenType.Steelmaker:
                    RemoveWorkerType<Steelmaker>(ref data);
                    break;
                case CitizenType.SoulBlacksmith:
                    RemoveWorkerType<SoulBlacksmith>(ref data);
                    break;
                case CitizenType.Farmer:
                    RemoveWorkerType<Farmer>(ref data);
                    break;
                case CitizenType.Fisher:
                    RemoveWorkerType<Fisher>(ref data);
                    break;
                case CitizenType.InnKeeper:
                    RemoveWorkerType<InnKeeper>(ref data);
                    break;
                case CitizenType.WorkShopWorker:
                    RemoveWorkerType<WorkShopWorker>(ref data);
                    break;
                case CitizenType.StoneCutter:
                    RemoveWorkerType<StoneCutter>(ref data);
                    break;
                case CitizenType.Doctor:
                    RemoveWorkerType<Doctor>(ref data);
                    break;
                case CitizenType.Researcher:
                    RemoveWorkerType<Researcher>(ref data);
                    break;
                case CitizenType.BerryPicker:
                    RemoveWorkerType<BerryPicker>(ref data);
                    break;
            }

            if (!data.HasTarget)
            {
                return;
            }
            
            // A carried load is released by its own amount. For example, a worker carrying 3 Wood
            // removes 3 from WoodReserve on its target. Each case returns, so the per-type release
            // below runs only for workers carrying nothing.
            if (data.CatchResource)
            {
                switch (data.CatchResourceType)
                {
                    case ResourceType.Food:
                        RemoveReserves<FoodReserve>(ref data, data.CatchResourceCount, _foodReserveDataRW);
                        return;
                    case ResourceType.Wood:
                        RemoveReserves<WoodReserve>(ref data, data.CatchResourceCount, _woodReserveDataRW);
                        return;
                    case ResourceType.Stone:
                        RemoveReserves<StoneReserve>(ref data, data.CatchResourceCount, _stoneReserveDataRW);
                        return;
                    case ResourceType.Iron:
                        RemoveReserves<IronReserve>(ref data, data.CatchResourceCount, _ironReserveDataRW);
                        return;
                    case ResourceType.Corpse:
                        RemoveReserves<CorpseReserve>(ref data, data.CatchResourceCount, _corpseReserveDataRW);
                        return;
                    default:
                        return;
                }
            }

            // Gravediggers and woodcutters hold one Reserved on their target, and berry pickers
            // one FoodReserve. Woodcutters and berry pickers that were mid-work also have the
            // target's gathering animation reset.
            switch (data.WorkerTypeCalculated)
            {
                case CitizenType.Gravedigger:
                    RemoveReserves<Reserved>(ref data, 1, _reservedDataRO);
                    return;
                case CitizenType.Woodcutter:
                    RemoveReserves<Reserved>(ref data, 1, _reservedDataRO);
                    if (data.HasWorkProcess)
                    {
                        RemoveTargetGatheringAnimation(ref data, true);
                    }
                    return;
                case CitizenType.BerryPicker:
                    RemoveReserves<FoodReserve>(ref data, 1, _foodReserveDataRW);
                    if (data.HasWorkProcess)
                    {
                        RemoveTargetGatheringAnimation(ref data, false);
                    }
                    break;
            }
        }

        private void RemoveCellReserves(ref CurrentInfo data)
        {
            ProcessWorkerCellReserveRemove(data.WorkerTargetPosition, GlobalMapCellFlags.Reserved, ref _globalMap);
        }

        /// <summary>
        /// The corpse is placed at the worker's cached map position and turned to a random yaw. The
        /// draw is in degrees, from 0 to 360, and is converted to radians for quaternion.Euler.
        /// </summary>
        private void DropCorpseOnGround(ref CurrentInfo data, ref Random random, Entity dropPrefab)
        {
            Entity dropEntity = _commandBuffer.Instantiate(dropPrefab);
            _commandBuffer.SetComponent(dropEntity, new Translation {Value = data.Position.ToF3()});
            _commandBuffer.SetComponent(dropEntity, new Rotation { Value = quaternion.Euler(0, math.radians(random.NextFloat(0, 360)), 0) });
            // The current elapsed time is stamped on Dead, and the DeadProcessed tag is added as
            // well.
            _commandBuffer.AddComponent(dropEntity, new Dead(_elapsedTime));
            data.ChangeBufferCommands.AddUiIndicator(UI.HelpersStorage.UIIndicatorType.Corpses, dropEntity);
            _commandBuffer.AddComponent<DeadProcessed>(dropEntity);
        }

        /// <summary>
        /// All reserve kinds go through the shared utility with the worker's cached target.
        /// reserveCount is the number of units taken back: the carried amount for loads, 1 for
        /// single reservations.
        /// </summary>
        private void RemoveReserves<TReserve>(ref CurrentInfo data, int reserveCount, ComponentDataFromEntity<TReserve> reserveData) where TReserve : struct, IComponentData, Utility.InterfacesStorage.IResourceReserve
        {
            ProcessWorkerReserveRemove(data.WorkerTarget, _commandBuffer, reserveCount, reserveData);
        }

        /// <summary>
        /// Removing the job marker is what drops the worker out of its job's chunks once the buffer
        /// plays back.
        /// </summary>
        private void RemoveWorkerType<TWorker>(ref CurrentInfo data) where TWorker : struct, IComponentData
        {
            _commandBuffer.RemoveComponent<TWorker>(data.WorkerEntity);
        }

        /// <summary>
        /// Returns early if the building has no WorkerPlace buffer, which also covers Entity.Null.
        /// In that case no affector recalculation or pause check is queued either.
        /// </summary>
        private void RemoveFromWorkerBuildingBuffer(ref CurrentInfo data)
        {
            if (!_workerPlaceBuffer.HasComponent(data.WorkerBuildingEntity))
            {
                return;
            }
            var workerPoints = _workerPlaceBuffer[data.WorkerBuildingEntity];
            // The length is taken before the search so ProcessBuildingPausedIndicator can tell
            // whether a slot was actually freed.
            var buildingWorkerCount = workerPoints.Length;
            for (var i = 0; i < workerPoints.Length; i++)
            {
                var point = workerPoints[i];
                if (!point.Worker.Equals(data.WorkerEntity))
                {
                    continue;
                }
                ProcessWorkerIndicatorsRemove(ref data);
                // Swap-back removal moves the last slot into index i, so slot order changes. Only
                // the first matching slot is removed, and the worker's own indicators are cleared
                // only when a slot was found.
                workerPoints.RemoveAtSwapBack(i);
                break;
            }
            _commandBuffer.AddComponent<BuildingAffectorCalculateTask>(data.WorkerBuildingEntity);
            ProcessBuildingPausedIndicator(ref data, data.WorkerBuildingEntity, buildingWorkerCount, workerPoints.Length);
            // A selected hospital also gets an overlay game-state update, because its worker list
            // has just changed.
            if (_hospitalBaseDataRO.HasComponent(data.WorkerBuildingEntity) && _selectedDataRO.HasComponent(data.WorkerBuildingEntity))
            {
                _gameStateArchetypesStorage.UpdateGameState(_commandBuffer, GameStateUpdateTaskType.Overlay);
            }
        }

        private void ProcessBuildingPausedIndicator(ref CurrentInfo data, Entity workerPlaceEntity, int workersBefore, int workersAfter)
        {
            // Acts only when this removal emptied the building. For example, 1 before and 0 after
            // pauses it. 3 before and 2 after does not. 2 before and 2 after, when the worker was
            // not found, does not either.
            if(workersBefore == workersAfter || workersAfter != 0)
            {
                return;
            }
            if (!_buildingBaseDataRO.HasComponent(workerPlaceEntity))
            {
                return;
            }
            data.ChangeBufferCommands.AddIndicator(Utility.EnumsStorage.IndicatorType.Paused, workerPlaceEntity);
            data.ChangeBufferCommands.AddUiIndicator(UI.HelpersStorage.UIIndicatorType.Paused, workerPlaceEntity);
            ProcessIndicatorsCleanupOnPause(ref data);
            // With no workers left, the building's process visuals are turned off and its shortage
            // indicators are cleared, since nobody is working there to report them.
            _buildingProcessVisualsUtility.Disable(workerPlaceEntity, _commandBuffer, false,false);
        }
        
        /// <summary>
        /// Clears the indicators the departing worker owned. The range warnings are on the worker
        /// itself. The path warning is cleared from both the worker and its building, but the UI
        /// path indicator only from the building.
        /// </summary>
        private void ProcessWorkerIndicatorsRemove(ref CurrentInfo data)
        {
            switch (data.WorkerTypeCalculated)
            {
                case CitizenType.Woodcutter:
                    data.ChangeBufferCommands.RemoveIndicator(Utility.EnumsStorage.IndicatorType.NoTreesInRange, data.WorkerEntity);
                    break;
                case CitizenType.BerryPicker:
                    data.ChangeBufferCommands.RemoveIndicator(Utility.EnumsStorage.IndicatorType.NoBerriesInRange, data.WorkerEntity);
                    break;
            }
            if (data.IsConsumingProducer)
            {
                data.ChangeBufferCommands.RemoveIndicator(Utility.EnumsStorage.IndicatorType.NoWoodForConsume, data.WorkerEntity);
                data.ChangeBufferCommands.RemoveUiIndicator(UI.HelpersStorage.UIIndicatorType.NoWoodForConsume, data.WorkerEntity);
                data.ChangeBufferCommands.RemoveIndicator(Utility.EnumsStorage.IndicatorType.NoIronForConsume, data.WorkerEntity);
                data.ChangeBufferCommands.RemoveUiIndicator(UI.HelpersStorage.UIIndicatorType.NoIronForConsume, data.WorkerEntity);
            }
            
            data.ChangeBufferCommands.RemoveIndicator(Utility.EnumsStorage.IndicatorType.NoPath, data.WorkerEntity);
            data.ChangeBufferCommands.RemoveIndicator(Utility.EnumsStorage.IndicatorType.NoPath, data.WorkerBuildingEntity);
            data.ChangeBufferCommands.RemoveUiIndicator(UI.HelpersStorage.UIIndicatorType.NoPath, data.WorkerBuildingEntity);
        }

        /// <summary>
        /// Mirrors the worker-level cleanup, but on the building. It is called only once the
        /// building has no workers left.
        /// </summary>
        private void ProcessIndicatorsCleanupOnPause(ref CurrentInfo data)
        {
            switch (data.WorkerTypeCalculated)
            {
                case CitizenType.Woodcutter:
                    data.ChangeBufferCommands.RemoveIndicator(Utility.EnumsStorage.IndicatorType.NoTreesInRange, data.WorkerBuildingEntity);
                    data.ChangeBufferCommands.RemoveUiIndicator(UI.HelpersStorage.UIIndicatorType.NoTreesInRange, data.WorkerBuildingEntity);
                    break;
                case CitizenType.BerryPicker:
                    data.ChangeBufferCommands.RemoveIndicator(Utility.EnumsStorage.IndicatorType.NoBerriesInRange, data.WorkerBuildingEntity);
                    data.ChangeBufferCommands.RemoveUiIndicator(UI.HelpersStorage.UIIndicatorType.NoBerriesInRange, data.WorkerBuildingEntity);
                    break;
            }
            if (data.IsConsumingProducer)
            {
                data.ChangeBufferCommands.RemoveIndicator(Utility.EnumsStorage.IndicatorType.NoWoodForConsume, data.WorkerBuildingEntity);
                data.ChangeBufferCommands.RemoveUiIndicator(UI.HelpersStorage.UIIndicatorType.NoWoodForConsume, data.WorkerBuildingEntity);
                data.ChangeBufferCommands.RemoveIndicator(Utility.EnumsStorage.IndicatorType.NoIronForConsume, data.WorkerBuildingEntity);
                data.ChangeBufferCommands.RemoveUiIndicator(UI.HelpersStorage.UIIndicatorType.NoIronForConsume, data.WorkerBuildingEntity);
            }
            data.ChangeBufferCommands.RemoveIndicator(Utility.EnumsStorage.IndicatorType.NoPath, data.WorkerBuildingEntity);
            data.ChangeBufferCommands.RemoveUiIndicator(UI.HelpersStorage.UIIndicatorType.NoPath, data.WorkerBuildingEntity);
        }

        /// <summary>
        /// Resets the target's GatheringAnimationData to its default value, and only when the
        /// target has that component.
        /// </summary>
        private void RemoveTargetGatheringAnimation(ref CurrentInfo data, bool fullRemove)
        {
            if (!_gatheringAnimationDataDataRO.HasComponent(data.WorkerTarget))
            {
                return;
            }
            _commandBuffer.SetComponent(data.WorkerTarget, new GatheringAnimationData());
        }

        /// <summary>
        /// Optional job components are removed only when the chunk has them, using the chunk-wide
        /// flags. Game-state updates for resources, population and buildings are requested once for
        /// every worker processed.
        /// </summary>
        private void ApplyUnemployedWorkerState(ref CurrentInfo data)
        {
            if (data.CatchResource)
            {
                _commandBuffer.RemoveComponent<WorkerCatchResource>(data.WorkerEntity);
            }
            if (data.HasWorkProcess)
            {
                _commandBuffer.RemoveComponent<WorkerProcess>(data.WorkerEntity);
            }
            if (data.HasTarget)
            {
                _commandBuffer.RemoveComponent<WorkerTarget>(data.WorkerEntity);
            }

            _gameStateArchetypesStorage.UpdateGameState(_commandBuffer, GameStateUpdateTaskType.Resources);
            _gameStateArchetypesStorage.UpdateGameState(_commandBuffer, GameStateUpdateTaskType.Population);
            _gameStateArchetypesStorage.UpdateGameState(_commandBuffer, GameStateUpdateTaskType.Buildings);
            
            _commandBuffer.RemoveComponent<Worker>(data.WorkerEntity);
            
            // A dead worker keeps its job view unless its building is still under construction.
            // For example, a dead farmer at a finished farm gets the Farmer view with the dead
            // flag set. A dead builder at a building that has InConstruction gets the Unemployed
            // view. Living workers always get the Unemployed view.
            var workerType = data.IsDead && !_inConstructionDataRO.HasComponent(data.WorkerBuildingEntity) ? data.WorkerTypeCalculated : CitizenType.Unemployed;
            // The Citizen lookup is indexed directly, so every worker entity must have Citizen.
            _commandBuffer.AddComponent(data.WorkerEntity, new ViewSwitchRequest(_viewUtility.GetViewReference(workerType, _citizenDataRO[data.WorkerEntity].isMan), data.IsDead));

            // The cooldown is reset to 0. SetComponent requires CitizenLoiteringData to exist on
            // the entity when the buffer plays back.
            _commandBuffer.SetComponent(data.WorkerEntity, new CitizenLoiteringData {
                loiteringCooldown = 0
            });

            ProcessFireCitizen(_commandBuffer, data.WorkerEntity);
        }

        /// <summary>
        /// A worker that is outside only has a pending ToInside removed, and its position is left
        /// alone. A worker inside is returned to the outdoor layer. It is then moved to a random
        /// edge point of its building, when the building has BuildingBase and at least one edge
        /// point is set in the mask.
        /// </summary>
        private void MoveWorkerOutside(ref CurrentInfo data, ref Random random)
        {
            if (!data.IsInside)
            {
                if (data.ToInside)
                {
                    _commandBuffer.RemoveComponent<ToInside>(data.WorkerEntity);
                }
                return;
            }
            
            Components.LayerSwitchRequest.SwitchFriendlyLayer(_commandBuffer, data.WorkerEntity, true, _layers);
            _commandBuffer.RemoveComponent<IsInside>(data.WorkerEntity);
            if (!_buildingBaseDataRO.HasComponent(data.WorkerBuildingEntity))
            {
                return;
            }
            var building = _buildingBaseDataRO[data.WorkerBuildingEntity];
            var edgeMask = _globalMap.GetBuildingEdgePoints(building.currentMapWorldBounds, out var edgePoints, out _, out _);
            // With no usable edge point, the worker keeps its current position.
            if (!math.any(edgeMask))
            {
                return;
            }
            _commandBuffer.SetComponent(data.WorkerEntity, new Translation {Value = edgePoints.GetRandomByBoolMask(edgeMask,ref random).ToF3()});
        }

        /// <summary>
        /// Dead workers skip the idle animation but still have navigation stopped. The target and
        /// status from ForceStop are written onto the worker through the command buffer.
        /// </summary>
        private void StopWorker(ref CurrentInfo data)
        {
            if(!data.IsDead)
            {
                SetWorkerIdleType(data.WorkerEntity, AnimationType.Static, _commandBuffer, false, false, _elapsedTime);
            }
            
            _navigationUtility.ForceStop(out Navigation.AgentTarget target, out Navigation.AgentStatus status);
			_commandBuffer.SetComponent(data.WorkerEntity, target);
			_commandBuffer.SetComponent(data.WorkerEntity, status);
        }
        #endregion
    }
}
