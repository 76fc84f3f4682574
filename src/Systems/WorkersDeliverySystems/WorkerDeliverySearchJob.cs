/*
 * Decides, for each worker whose search timer is due, what it does next. It can carry a held load
 * to a storage with room, reserve and walk to a bush, corpse or tree in its building's work
 * radius, reserve a grass cell to plant, go to a paired construction site, start producing inside
 * its building, or walk back to that building. Schedule copies lookups and shared containers into
 * the job. Execute builds a CurrentInfo per batch, skips batches with nothing to do, then routes
 * each due worker through ProcessWorker. Reserves, cell flags and the resource tracker are written
 * at once; structural changes go through the command buffer.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Systems.IndicatorsSystems;
using UI.HelpersStorage;
using Unity.Transforms;
using Utility;
using Utility.EntityCommands;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using Utility.InterfacesStorage;

namespace Systems.WorkersDeliverySystems
{
    /// <summary>
    /// The job holds no state of its own beyond what Schedule copies in, so every run starts from
    /// the world as the calling system saw it when scheduling.
    /// </summary>
    [BurstCompile]
    public struct WorkerDeliverySearchJob : IJobEntityBatch
    {
        /// <summary>
        /// Every handle and lookup is taken from the calling system, with the RO ones requested
        /// read-only. The job is scheduled with the non-parallel Schedule, so its batches run one
        /// after another on one thread. Writes made to the shared reserved set, the cell map and
        /// the resource tracker by one batch are therefore seen by the next. GetSingletonEntity
        /// requires exactly one entity with ConstructionQueueBuffer. The disaster singleton is
        /// optional and becomes Entity.Null when absent, which both disaster checks test before
        /// reading it.
        /// </summary>
        public static JobHandle Schedule(SystemBase system, GlobalMap globalMap, SpatialSearchMap treesMap, SpatialSearchMap berryBushesMap, SpatialSearchMap corpsesMap, NativeArray<Entity> corpseStoragesEntitiesRO, NativeArray<Entity> foodStoragesEntities, NativeArray<Entity> wsiStoragesEntities, AStarSearchSetUtility searchSetUtility, NativeParallelHashSet<Entity> reservedThroughBufferResources, float elapsedTime, ThreadRandom random, NativeParallelHashMap<Entity, BuilderTargetInfo> constructionPairMap, EntityQuery query, NativeReference<ResourcesChangeTracker> resourcesContainer, JobHandle dependency, EntityCommandBuffer commandBuffer, Navigation navigationUtility)
        {
            var job = new WorkerDeliverySearchJob()
            {
                _entityHandleRO = system.GetEntityTypeHandle(),
                _mmAnimationPropertyTypeHandleRO = system.GetComponentTypeHandle<MmAnimationPropertyType>(true),
                _navigationAgentStatusHandleRO = system.GetComponentTypeHandle<Navigation.AgentStatus>(true),
                _workerCatchResourceHandleRO = system.GetComponentTypeHandle<WorkerCatchResource>(true),
                _workShopWorkerHandleRO = system.GetComponentTypeHandle<WorkShopWorker>(true),
                _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                _berryPickerHandleRO = system.GetComponentTypeHandle<BerryPicker>(true),
                _graveDiggerHandleRO = system.GetComponentTypeHandle<Gravedigger>(true),
                _woodCutterHandleRO = system.GetComponentTypeHandle<Woodcutter>(true),
                _researcherHandleRO = system.GetComponentTypeHandle<Researcher>(true),
                _innKeeperHandleRO = system.GetComponentTypeHandle<InnKeeper>(true),
                _foresterHandleRO = system.GetComponentTypeHandle<Forester>(true),
                _isInsideHandleRO = system.GetComponentTypeHandle<IsInside>(true),
                _toInsideHandleRO = system.GetComponentTypeHandle<ToInside>(true),
                _builderHandleRO = system.GetComponentTypeHandle<Builder>(true),
                _doctorHandleRO = system.GetComponentTypeHandle<Doctor>(true),
                _constructionWorkCollectorDataRW = system.GetComponentDataFromEntity<ConstructionWorkCollector>(false),
                _corpseReserveDataRW = system.GetComponentDataFromEntity<CorpseReserve>(false),
                _stoneReserveDataRW = system.GetComponentDataFromEntity<StoneReserve>(false),
                _foodReserveDataRW = system.GetComponentDataFromEntity<FoodReserve>(false),
                _woodReserveDataRW = system.GetComponentDataFromEntity<WoodReserve>(false),
                _ironReserveDataRW = system.GetComponentDataFromEntity<IronReserve>(false),
                _workerDataRW = system.GetComponentDataFromEntity<Worker>(false),
                _constructionQueueBufferBufferRO = system.GetBufferFromEntity<ConstructionQueueBuffer>(true),
                _linkedEntityGroupBufferRO = system.GetBufferFromEntity<LinkedEntityGroup>(true),
                _indicatorPoolBufferRO = system.GetBufferFromEntity<IndicatorPool>(true),
                _currentDisasterSingletonDataRO = system.GetComponentDataFromEntity<CurrentDisasterSingleton>(true),
                _sourceResourceEmptyDataRO = system.GetComponentDataFromEntity<SourceResourceEmpty>(true),
                _indicatorReferenceDataRO = system.GetComponentDataFromEntity<IndicatorReference>(true),
                _indicatorViewTypeDataRO = system.GetComponentDataFromEntity<IndicatorViewType>(true),
                _stoneRestrictionDataRO = system.GetComponentDataFromEntity<StoneRestriction>(true),
                _woodRestrictionDataRO = system.GetComponentDataFromEntity<WoodRestriction>(true),
                _ironRestrictionDataRO = system.GetComponentDataFromEntity<IronRestriction>(true),
                _inConstructionDataRO = system.GetComponentDataFromEntity<InConstruction>(true),
                _workTargetLinkDataRO = system.GetComponentDataFromEntity<WorkTargetLink>(true),
                _corpseStorageDataRO = system.GetComponentDataFromEntity<CorpseStorage>(true),
                _stoneStorageDataRO = system.GetComponentDataFromEntity<StoneStorage>(true),
                _buildingBaseDataRO = system.GetComponentDataFromEntity<BuildingBase>(true),
                _producerBaseDataRO = system.GetComponentDataFromEntity<ProducerBase>(true),
                _storageBaseDataRO = system.GetComponentDataFromEntity<StorageBase>(true),
                _foodStorageDataRO = system.GetComponentDataFromEntity<FoodStorage>(true),
                _woodStorageDataRO = system.GetComponentDataFromEntity<WoodStorage>(true),
                _ironStorageDataRO = system.GetComponentDataFromEntity<IronStorage>(true),
                _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
                _workRadiusDataRO = system.GetComponentDataFromEntity<WorkRadius>(true),
                _inUpgradeDataRO = system.GetComponentDataFromEntity<InUpgrade>(true),
                _berryBushDataRO = system.GetComponentDataFromEntity<BerryBush>(true),
                _reservedDataRO = system.GetComponentDataFromEntity<Reserved>(true),
                _deadDataRO = system.GetComponentDataFromEntity<Dead>(true),
                _treeDataRO = system.GetComponentDataFromEntity<Tree>(true),
                _globalMap = globalMap,
                _layers = LayersConstantsUtility.Init(),
                _searchSetUtility = searchSetUtility,
                _commandBuffer = commandBuffer,
                _reservedThroughBufferResources = reservedThroughBufferResources,
                _resourcesContainer = resourcesContainer,
                _constructionPairMapRO = constructionPairMap,
                _corpseStoragesEntitiesRO = corpseStoragesEntitiesRO,
                _foodStoragesEntitiesRO = foodStoragesEntities,
                _wsiStoragesEntitiesRO = wsiStoragesEntities,
                _berryBushesMapRO = berryBushesMap,
                _corpsesMapRO = corpsesMap,
                _treesMapRO = treesMap,
                _constructionQueueEntity = system.GetSingletonEntity<ConstructionQueueBuffer>(),
                _currentDisasterSingletonEntity = system.HasSingleton<CurrentDisasterSingleton>() ? system.GetSingletonEntity<CurrentDisasterSingleton>() : Entity.Null,
                _elapsedTime = elapsedTime,
                _random = random,
                _navigationUtility = navigationUtility
            };
            
            // The returned handle covers the command buffer and native containers passed in, which
            // stay in use until this job completes.
            return JobEntityBatchExtensions.Schedule(job, query, dependency);
        }
        
        /// <summary>
        /// Working state for one batch. The readonly fields come from the chunk archetype and are
        /// the same for every entity in it. The mutable fields are overwritten by InitPerEntityData
        /// for each entity before any processing method reads them, so their getters only mean
        /// something after that call.
        /// </summary>
        private struct CurrentInfo
        {
            /// <summary>
            /// Wraps the job's command buffer for IndicatorsUtility; every indicator add or remove
            /// in this job is recorded through it and applied at playback.
            /// </summary>
            public CommandBufferCommands ChangeBufferCommands;
            
            /// <summary>
            /// Refilled per entity; the constructor only gives them placeholder values.
            /// </summary>
            private Entity _workerEntity;
            private Entity _workerBuildingEntity;
            private float2 _worldPosition;
            private ResourceType _catchResourceType;
            private AnimationType _animationType;
            private int _workerAreaId;
            private int _catchResourceCount;
            private bool _searchTick;
            private bool _sourceForProduceEmpty;
            private bool _requireResourceForProduce;
            private bool _pathStatusStanding;
            
            /// <summary>
            /// Fixed per batch, because each flag comes from a tag on the chunk rather than from
            /// per-entity data.
            /// </summary>
            private readonly bool _toInside;
            private readonly bool _isSimpleWorker;
            private readonly bool _isInside;
            private readonly bool _catchResource;
            /// <summary>
            /// Stays Unemployed for simple workers and for workers with no recognised tag.
            /// </summary>
            private readonly CitizenType _workerTypeCalculated;
            
            /// <summary>
            /// The singleton queue buffer. ChunkNotNeedProcess reads its length to skip whole
            /// chunks of builders while nothing is queued.
            /// </summary>
            private readonly DynamicBuffer<ConstructionQueueBuffer> _constructionQueue;
        
            public Entity WorkerEntity { get { return _workerEntity; } }
            public Entity WorkerBuildingEntity { get { return _workerBuildingEntity; } }
            public float2 Position { get { return _worldPosition; } }
            public int CatchResourceCount { get { return _catchResourceCount; } }
            
            public bool SearchTick { get { return _searchTick; } }
            public bool IsSimpleWorker { get { return _isSimpleWorker; } }
            public bool IsInside { get { return _isInside; } }
            public int WorkerAreaId { get { return _workerAreaId; } }
            public bool PathStatusStanding { get { return _pathStatusStanding; } }
            public bool ToInside { get { return _toInside; } }
            public bool CatchResource { get { return _catchResource; } }
            public bool SourceForProduceEmpty { get { return _sourceForProduceEmpty; } }
            public bool RequireResourceForProduce { get { return _requireResourceForProduce; } }

            public ResourceType CatchResourceType { get { return _catchResourceType; } }
            public CitizenType WorkerTypeCalculated { get { return _workerTypeCalculated; } }
            public AnimationType AnimationType { get { return _animationType; } }
            
            public DynamicBuffer<ConstructionQueueBuffer> ConstructionQueue { get { return _constructionQueue; } }

            /// <summary>
            /// Reads the archetype tags once, so the per-entity loop in Execute never has to test
            /// the chunk again.
            /// </summary>
            public CurrentInfo(ref WorkerDeliverySearchJob jobData, ArchetypeChunk batchInChunk)
            {
                ChangeBufferCommands = new CommandBufferCommands(jobData._commandBuffer);
                // Indexed without a check, because Schedule already required the queue singleton
                // to exist.
                _constructionQueue = jobData._constructionQueueBufferBufferRO[jobData._constructionQueueEntity];
                _isInside = batchInChunk.Has(jobData._isInsideHandleRO);
                _toInside = batchInChunk.Has(jobData._toInsideHandleRO);
                _catchResource = batchInChunk.Has(jobData._workerCatchResourceHandleRO);
                _workerEntity = Entity.Null;
                _workerBuildingEntity = Entity.Null;
                _worldPosition = float2.zero;
                _catchResourceType = ResourceType.Food;
                _workerTypeCalculated = CitizenType.Unemployed;
                _catchResourceCount = 0;
                _isSimpleWorker = false;
                _sourceForProduceEmpty = false;
                _requireResourceForProduce = false;
                _pathStatusStanding = false;
                _searchTick = false;
                _animationType = AnimationType.Static;
                _workerAreaId = 0;

                // The worker type is taken from the first tag found in the order berry picker,
                // gravedigger, woodcutter, forester, builder, and the constructor returns at once.
                // A chunk with several of these tags therefore counts only as the earliest one.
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

                if (batchInChunk.Has(jobData._foresterHandleRO))
                {
                    _workerTypeCalculated = CitizenType.Forester;
                    return;
                }

                if (batchInChunk.Has(jobData._builderHandleRO))
                {
                    _workerTypeCalculated = CitizenType.Builder;
                    return;
                }

                // A chunk with no gatherer or builder tag but with a doctor, researcher, inn
                // keeper or workshop tag keeps Unemployed and is marked simple. A chunk with none
                // of these stays not simple, and ProcessWorker treats it as a producing worker.
                if (batchInChunk.Has(jobData._doctorHandleRO) || batchInChunk.Has(jobData._researcherHandleRO) || batchInChunk.Has(jobData._innKeeperHandleRO) || batchInChunk.Has(jobData._workShopWorkerHandleRO))
                {
                    _isSimpleWorker = true;
                    return;
                }
            }

            /// <summary>
            /// Execute passes default structs when the chunk lacks the catch, animation or
            /// navigation components, so these fields then hold the values of a default instance.
            /// </summary>
            public void InitPerEntityData(ref WorkerDeliverySearchJob jobData, Entity workerEntity, float2 worldPosition, Worker workerData, WorkerCatchResource catchData, MmAnimationPropertyType animation, Navigation.AgentStatus navigationAgentStatus)
            {
                _catchResourceType = catchData.type;
                _catchResourceCount = catchData.count;
                _workerEntity = workerEntity;
                _worldPosition = worldPosition;
                _workerBuildingEntity = workerData.workerBuilding;
                // The animation value is converted to AnimationType through int; the two enums are
                // assumed to share numbering.
                _animationType = (AnimationType)(int)animation.Value;
                // Source emptiness and the produce requirement describe the worker's building, not
                // the worker, and only ApplyWorkerProcess uses them.
                _sourceForProduceEmpty = jobData._sourceResourceEmptyDataRO.HasComponent(_workerBuildingEntity);
                // True only when the building has ProducerBase, its blob asks for another resource
                // and the required amount is positive. With requiredAmount 0 it stays false, and
                // IsEnoughResourcesToStartProduce and SpentResourcesToStartProduce both return at
                // once.
                _requireResourceForProduce = jobData._producerBaseDataRO.HasComponent(_workerBuildingEntity) && jobData._producerBaseDataRO[_workerBuildingEntity].value.Value.requireAnotherResourceForProduce && jobData._producerBaseDataRO[_workerBuildingEntity].value.Value.requiredAmount > 0;
                // Idle or Invalid count as standing. BackToWorkerPlace uses this to tell a worker
                // still walking home from one whose ToInside trip has stopped.
                var pathStatusStanding = navigationAgentStatus.CurrentStatus == PathRequestStatus.Idle || navigationAgentStatus.CurrentStatus == PathRequestStatus.Invalid;
                _pathStatusStanding = pathStatusStanding;
                // A negative area id means the position lies outside any area. InvalidState drops
                // outside workers in that state.
                _workerAreaId = jobData._globalMap.GetAreaIdByPosition(_worldPosition);
                // Example: searchTimer 10.9 with elapsed time 11.0 gives a tick. A timer of 0, as
                // ResetSearchTick sets for builders, ticks on every run.
                _searchTick = workerData.searchTimer <= jobData._elapsedTime;
            }
        }

        #region Fields From Job system
        
        /// <summary>
        /// Chunk handles, used only to read per-entity arrays and to test which tags a batch's
        /// archetype carries.
        /// </summary>
        [ReadOnly] private EntityTypeHandle _entityHandleRO;
        [ReadOnly] private ComponentTypeHandle<MmAnimationPropertyType> _mmAnimationPropertyTypeHandleRO;
        [ReadOnly] private ComponentTypeHandle<Navigation.AgentStatus> _navigationAgentStatusHandleRO;
        [ReadOnly] private ComponentTypeHandle<WorkerCatchResource> _workerCatchResourceHandleRO;
        [ReadOnly] private ComponentTypeHandle<WorkShopWorker> _workShopWorkerHandleRO;
        [ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;
        [ReadOnly] private ComponentTypeHandle<BerryPicker> _berryPickerHandleRO;
        [ReadOnly] private ComponentTypeHandle<Gravedigger> _graveDiggerHandleRO;
        [ReadOnly] private ComponentTypeHandle<Woodcutter> _woodCutterHandleRO;
        [ReadOnly] private ComponentTypeHandle<Researcher> _researcherHandleRO;
        [ReadOnly] private ComponentTypeHandle<InnKeeper> _innKeeperHandleRO;
        [ReadOnly] private ComponentTypeHandle<Forester> _foresterHandleRO;
        [ReadOnly] private ComponentTypeHandle<IsInside> _isInsideHandleRO;
        [ReadOnly] private ComponentTypeHandle<ToInside> _toInsideHandleRO;
        [ReadOnly] private ComponentTypeHandle<Builder> _builderHandleRO;
        [ReadOnly] private ComponentTypeHandle<Doctor> _doctorHandleRO;
        
        /// <summary>
        /// Writable lookups. Reserve components are raised when a target is chosen, and Worker is
        /// written to re-arm searchTimer. These writes land during the run, so later entities see
        /// them.
        /// </summary>
        private ComponentDataFromEntity<ConstructionWorkCollector> _constructionWorkCollectorDataRW;
        private ComponentDataFromEntity<CorpseReserve> _corpseReserveDataRW;
        private ComponentDataFromEntity<StoneReserve> _stoneReserveDataRW;
        private ComponentDataFromEntity<FoodReserve> _foodReserveDataRW;
        private ComponentDataFromEntity<WoodReserve> _woodReserveDataRW;
        private ComponentDataFromEntity<IronReserve> _ironReserveDataRW;
        private ComponentDataFromEntity<Worker> _workerDataRW;

        /// <summary>
        /// Read-only buffers: the construction queue, plus the two buffers IndicatorsUtility needs
        /// to find indicators on buildings and on units.
        /// </summary>
        [ReadOnly] private BufferFromEntity<ConstructionQueueBuffer> _constructionQueueBufferBufferRO;
        [ReadOnly] private BufferFromEntity<LinkedEntityGroup> _linkedEntityGroupBufferRO;
        [ReadOnly] private BufferFromEntity<IndicatorPool> _indicatorPoolBufferRO;

        /// <summary>
        /// Read only at _currentDisasterSingletonEntity, and only after that entity has been
        /// checked against Entity.Null.
        /// </summary>
        [ReadOnly] private ComponentDataFromEntity<CurrentDisasterSingleton> _currentDisasterSingletonDataRO;
        [ReadOnly] private ComponentDataFromEntity<SourceResourceEmpty> _sourceResourceEmptyDataRO;
        [ReadOnly] private ComponentDataFromEntity<IndicatorReference> _indicatorReferenceDataRO;
        [ReadOnly] private ComponentDataFromEntity<IndicatorViewType> _indicatorViewTypeDataRO;
        
        /// <summary>
        /// Tag-style restrictions: a storage with one of these is refused for that resource by
        /// CheckStorageNotAllowed, whatever its free space.
        /// </summary>
        [ReadOnly] private ComponentDataFromEntity<StoneRestriction> _stoneRestrictionDataRO;
        [ReadOnly] private ComponentDataFromEntity<WoodRestriction> _woodRestrictionDataRO;
        [ReadOnly] private ComponentDataFromEntity<IronRestriction> _ironRestrictionDataRO;
        [ReadOnly] private ComponentDataFromEntity<WorkTargetLink> _workTargetLinkDataRO;
        [ReadOnly] private ComponentDataFromEntity<InConstruction> _inConstructionDataRO;
        [ReadOnly] private ComponentDataFromEntity<CorpseStorage> _corpseStorageDataRO;
        [ReadOnly] private ComponentDataFromEntity<StoneStorage> _stoneStorageDataRO;
        [ReadOnly] private ComponentDataFromEntity<BuildingBase> _buildingBaseDataRO;
        [ReadOnly] private ComponentDataFromEntity<ProducerBase> _producerBaseDataRO;
        [ReadOnly] private ComponentDataFromEntity<StorageBase> _storageBaseDataRO;
        [ReadOnly] private ComponentDataFromEntity<FoodStorage> _foodStorageDataRO;
        [ReadOnly] private ComponentDataFromEntity<WoodStorage> _woodStorageDataRO;
        [ReadOnly] private ComponentDataFromEntity<IronStorage> _ironStorageDataRO;
        [ReadOnly] private ComponentDataFromEntity<Translation> _translationDataRO;
        [ReadOnly] private ComponentDataFromEntity<WorkRadius> _workRadiusDataRO;
        [ReadOnly] private ComponentDataFromEntity<InUpgrade> _inUpgradeDataRO;
        [ReadOnly] private ComponentDataFromEntity<BerryBush> _berryBushDataRO;
        [ReadOnly] private ComponentDataFromEntity<Reserved> _reservedDataRO;
        [ReadOnly] private ComponentDataFromEntity<Dead> _deadDataRO;
        [ReadOnly] private ComponentDataFromEntity<Tree> _treeDataRO;
        
        /// <summary>
        /// Region graph, areas and the full cell map. SetCellMapValue writes FullCellMap directly,
        /// not through the command buffer.
        /// </summary>
        private GlobalMap _globalMap;
        private LayersConstantsUtility _layers;
        /// <summary>
        /// Open and closed sets reused by every region path search; each search clears them first,
        /// so no search inherits another's state.
        /// </summary>
        private AStarSearchSetUtility _searchSetUtility;
        /// <summary>
        /// All structural changes, indicator updates, target components and navigation components
        /// are recorded here and applied after the job.
        /// </summary>
        private EntityCommandBuffer _commandBuffer;
        private ThreadRandom _random;
        
        /// <summary>
        /// Shared set of resources and storages whose reserve component was added through the
        /// buffer during this run. FindClosestResource skips them because their reserve is not yet
        /// visible in the lookup.
        /// </summary>
        private NativeParallelHashSet<Entity> _reservedThroughBufferResources;
        /// <summary>
        /// Global resource amounts. A spend by one worker in this run is seen by the next worker's
        /// check.
        /// </summary>
        private NativeReference<ResourcesChangeTracker> _resourcesContainer;
        
        /// <summary>
        /// Builder-to-site pairings with both path end points, keyed by builder entity;
        /// FindBuildingForConstruction only reads it.
        /// </summary>
        [ReadOnly] private NativeParallelHashMap<Entity, BuilderTargetInfo> _constructionPairMapRO;
        
        /// <summary>
        /// Candidate storages per resource family. Wood, stone and iron share the wsi list. An
        /// empty list lets ChunkNotNeedProcess skip gatherers inside.
        /// </summary>
        [ReadOnly] private NativeArray<Entity> _corpseStoragesEntitiesRO;
        [ReadOnly] private NativeArray<Entity> _foodStoragesEntitiesRO;
        [ReadOnly] private NativeArray<Entity> _wsiStoragesEntitiesRO;
        
        /// <summary>
        /// Spatial indexes of gatherable resources, iterated around a search anchor. A
        /// CurrentDetailCount of zero lets a whole chunk be skipped.
        /// </summary>
        [ReadOnly] private SpatialSearchMap _berryBushesMapRO;
        [ReadOnly] private SpatialSearchMap _corpsesMapRO;
        [ReadOnly] private SpatialSearchMap _treesMapRO;
        
        [ReadOnly] private Entity _constructionQueueEntity;
        [ReadOnly] private Entity _currentDisasterSingletonEntity;

        /// <summary>
        /// Clock for search timers, idle and action animation timing, and the WorkerProcess start
        /// time.
        /// </summary>
        [ReadOnly] private float _elapsedTime;
        
        /// <summary>
        /// Builds the agent target and status components that ApplyPathState writes to a worker.
        /// </summary>
        [ReadOnly] private Navigation _navigationUtility;

        #endregion

        #region IJobBatch implementation
        
        /// <summary>
        /// One CurrentInfo serves the whole batch, and each entity overwrites its per-entity
        /// fields. Translation, Worker and Entity are read unconditionally, so every queried entity
        /// must have them.
        /// </summary>
        public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
        {
            var data = new CurrentInfo(ref this, batchInChunk);

            if (ChunkNotNeedProcess(ref data))
                return;
            
            // The random state is fetched by reference once per batch, so each ResetSearchTick
            // call advances the same sequence.
            ref var randomRef = ref _random.GetRandomRef();
            
            var entities = batchInChunk.GetNativeArray(_entityHandleRO);
            var localTransforms = batchInChunk.GetNativeArray(_translationHandleRO);
            // Arrays of optional components have length 0 when the chunk lacks them, and the
            // checks below turn that into default values.
            var catchDatas = batchInChunk.GetNativeArray(_workerCatchResourceHandleRO);
            var animationDatas = batchInChunk.GetNativeArray(_mmAnimationPropertyTypeHandleRO);
            var navigationAgentsStatuses = batchInChunk.GetNativeArray(_navigationAgentStatusHandleRO);

            for (var i = 0; i < entities.Length; i++)
            {
                // InitPerEntityData only reads lookups and settings from the job, so a copy of it
                // serves as the ref argument.
                var self = this;
                var entity = entities[i];
                var localTransform = localTransforms[i];
                // The map lies on the ground plane, so x and z of the translation become the 2D
                // position used by every search.
                var worldPosition = localTransform.Value.xz;
                var workerData = _workerDataRW[entities[i]];
                var catchData = catchDatas.Length > 0 ? catchDatas[i] : new WorkerCatchResource();
                var animationData = animationDatas.Length > 0 ? animationDatas[i] : new MmAnimationPropertyType();
                var navigationAgentStatus = navigationAgentsStatuses.Length > 0 ? navigationAgentsStatuses[i] : new Navigation.AgentStatus();
                
                data.InitPerEntityData(ref self, entity, worldPosition, workerData, catchData, animationData, navigationAgentStatus);

                // The timer is re-armed before EntityNotNeedProcess, so a worker skipped for its
                // building still waits a fresh interval. workerData was read before the reset, so
                // this run's SearchTick is unaffected.
                if (data.SearchTick)
                    ResetSearchTick(ref data, ref randomRef, false);

                if (EntityNotNeedProcess(ref data))
                    continue;

                ProcessWorker(ref data);
            }
        }

        /// <summary>
        /// Определяет, есть ли необходимость обработки целого чанка сущностей
        /// </summary>
        private bool ChunkNotNeedProcess(ref CurrentInfo data)
        {
            // A batch is always processed when its workers carry something, are foresters, or are
            // outside, because they may still need a storage or a way home. A skipped chunk also
            // skips ResetSearchTick for all its entities.
            if(data.CatchResource || data.WorkerTypeCalculated == CitizenType.Forester || !data.IsInside)
                return false;
            
            // For workers inside, the chunk is dropped when its job has no candidates at all:
            // builders with an empty queue, or pickers, gravediggers and woodcutters with no
            // matching storage or no resource in their spatial map.
            if (data.WorkerTypeCalculated == CitizenType.Builder && data.ConstructionQueue.Length == 0)
                return true;
            
            if (data.WorkerTypeCalculated == CitizenType.BerryPicker && (_foodStoragesEntitiesRO.Length == 0 || _berryBushesMapRO.CurrentDetailCount == 0))
                return true;
            
            if (data.WorkerTypeCalculated == CitizenType.Gravedigger && (_corpseStoragesEntitiesRO.Length == 0 || _corpsesMapRO.CurrentDetailCount == 0))
                return true;
            
            // Only the woodcutter case remains. Simple and producing workers inside reach this
            // line with another type and get false.
            return data.WorkerTypeCalculated == CitizenType.Woodcutter && (_wsiStoragesEntitiesRO.Length == 0 || _treesMapRO.CurrentDetailCount == 0);
        }
        
        /// <summary>
        /// A building without BuildingBase is treated like one under construction, so none of the
        /// later lookups on it run. Builders keep working while their own building is upgraded.
        /// </summary>
        private bool EntityNotNeedProcess(ref CurrentInfo data)
        {
            // для строящегося здания просто ждем пока не достроится
            if (!_buildingBaseDataRO.HasComponent(data.WorkerBuildingEntity) || _inConstructionDataRO.HasComponent(data.WorkerBuildingEntity))
                return true;
    
            // для улучшаемого здания просто ждем пока не улучшится
            if (_inUpgradeDataRO.HasComponent(data.WorkerBuildingEntity) && data.WorkerTypeCalculated != CitizenType.Builder)
                return true;
            
            // если еще не время для поиска, то просто пропускаем
            return !data.SearchTick;
        }
        
        /// <summary>
        /// Определяет, какой обработке будет подвергаться текущий рабочий
        /// </summary>
        private void ProcessWorker(ref CurrentInfo data)
        {
            // Workers in this state are left untouched; their timer has already been re-armed in
            // Execute.
            if (InvalidState(ref data))
                return;
        
            // A carried load decides the action before the worker type does. The load goes to the
            // closest allowed storage, with wood, stone and iron sharing one storage list. A Money
            // load triggers no search here.
            if (data.CatchResource)
                switch (data.CatchResourceType)
                {
                    case ResourceType.Money:
                        break;
                    case ResourceType.Food:
                        SearchStorageForTransfer(ref data, _foodStoragesEntitiesRO, _foodReserveDataRW);
                        break;
                    case ResourceType.Wood:
                        SearchStorageForTransfer(ref data, _wsiStoragesEntitiesRO, _woodReserveDataRW);
                        break;
                    case ResourceType.Stone:
                        SearchStorageForTransfer(ref data, _wsiStoragesEntitiesRO, _stoneReserveDataRW);
                        break;
                    case ResourceType.Iron:
                        SearchStorageForTransfer(ref data, _wsiStoragesEntitiesRO, _ironReserveDataRW);
                        break;
                    case ResourceType.Corpse:
                        SearchStorageForTransfer(ref data, _corpseStoragesEntitiesRO, _corpseReserveDataRW);
                        break;
                    // Sends the worker to its own building, after a path check to it.
                    case ResourceType.DirtyWood:
                        CheckProcessBuildingReachability(ref data, data.WorkerBuildingEntity);
                        break;
                    // Hands the worker its own building as target at once, with no path check, no
                    // navigation request and no leaving of the building.
                    case ResourceType.Souls:
                        ApplyImmediateSelfTarget(ref data);
                        break;
                }
            else switch (data.WorkerTypeCalculated)
            {
                // Gravediggers and woodcutters reserve through Reserved and skip the disaster
                // check. Berry pickers reserve through FoodReserve, and their search is blocked
                // while DroughtAndPestilence is active.
                case CitizenType.Gravedigger:
                    SearchResourceForTransfer<Dead, Reserved>(ref data, _corpsesMapRO, _deadDataRO, _reservedDataRO, false);
                    return;
                
                case CitizenType.BerryPicker: 
                    var findBerrySearchResult = SearchResourceForTransfer<BerryBush, FoodReserve>(ref data, _berryBushesMapRO, _berryBushDataRO, _foodReserveDataRW, true);
                    // The drought indicator is updated first. During a drought
                    // SearchResourceForTransfer returns true, so NoBerriesInRange is cleared
                    // instead of being shown beside it.
                    ProcessDroughtAndPestilenceIndicator(ref data);
                    ProcessIndicators(ref data, !findBerrySearchResult, IndicatorType.NoBerriesInRange, UIIndicatorType.NoBerriesInRange, true);
                    return;
                
                case CitizenType.Woodcutter:
                    var findWoodSearchResult = SearchResourceForTransfer<Tree, Reserved>(ref data, _treesMapRO, _treeDataRO, _reservedDataRO, false);
                    ProcessIndicators(ref data, !findWoodSearchResult, IndicatorType.NoTreesInRange, UIIndicatorType.NoTreesInRange, true);
                    return;
                
                case CitizenType.Forester:
                    SearchFreeCellForPlanting(ref data);
                    return;

                case CitizenType.Builder:
                    SearchBuildingForConstructionInQueue(ref data);
                    return;
                
                // Reached by workers with no gatherer or builder tag. Producing workers inside try
                // to start work; simple workers and anyone outside head back to their building.
                default:
                    if (data.IsInside && !data.IsSimpleWorker)
                    {
                        ApplyWorkerProcess(ref data);
                        return;
                    }
                    BackToWorkerPlace(ref data, false);
                    break;
            }
        }

        /// <summary>
        /// Keeps the building's drought indicator and its UI counterpart in step with the disaster.
        /// Both are added when drought is active and none is present, removed when drought is over
        /// and one is present, and left alone otherwise. The worker entity never gets this
        /// indicator.
        /// </summary>
        private void ProcessDroughtAndPestilenceIndicator(ref CurrentInfo data)
        {
            var disasterActive = !DisasterCheckBerryPicker(ref data);
            var indicatorPresent = _indicatorReferenceDataRO.HasComponent(data.WorkerBuildingEntity) &&
                                   IndicatorsUtility.HasIndicatorBuilding(IndicatorType.DroughtAndPestilence,
                                       _indicatorReferenceDataRO[data.WorkerBuildingEntity],
                                       _linkedEntityGroupBufferRO, _indicatorViewTypeDataRO);
            if (disasterActive && !indicatorPresent)
            {
                IndicatorsUtility.AddIndicator(data.ChangeBufferCommands, IndicatorType.DroughtAndPestilence, data.WorkerBuildingEntity);
                IndicatorsUtility.AddUiIndicator(data.ChangeBufferCommands, UIIndicatorType.DroughtAndPestilence, data.WorkerBuildingEntity);
            } else if (!disasterActive & indicatorPresent)
            {
                IndicatorsUtility.RemoveIndicator(data.ChangeBufferCommands, IndicatorType.DroughtAndPestilence, data.WorkerBuildingEntity);
                IndicatorsUtility.RemoveUiIndicator(data.ChangeBufferCommands, UIIndicatorType.DroughtAndPestilence, data.WorkerBuildingEntity);
            }
        }

        private bool InvalidState(ref CurrentInfo data)
        {
            // Workers inside are always valid. Outside, a negative area id means the worker stands
            // off the areas, so no search starts from it.
            return !data.IsInside && data.WorkerAreaId < 0;
        }

        /// <summary>
        /// Example: elapsed time 10 gives a new timer in the range 10.8 to 11.2, which spreads
        /// searches across runs. Builders, and calls asking for an immediate search, get 0 and so
        /// search every run.
        /// </summary>
        private void ResetSearchTick(ref CurrentInfo state, ref Unity.Mathematics.Random random, bool forImmediateSearch)
        {
            if (!_workerDataRW.HasComponent(state.WorkerEntity))
                return;
            
            var worker = _workerDataRW[state.WorkerEntity];
            
            // == binds tighter than |, and the conditional is evaluated last, so the test reads as
            // (builder or immediate).
            worker.searchTimer = state.WorkerTypeCalculated == CitizenType.Builder | forImmediateSearch ? 0 : _elapsedTime + random.NextFloat(0.8f, 1.2f);
            
            _workerDataRW[state.WorkerEntity] = worker;
        }

        /// <summary>
        /// Adds the indicator and its UI pair to the building when requested and missing, or
        /// removes them when not requested and present. The worker unit is then handled on its own.
        /// Presence is checked before each command, so repeated calls do not queue duplicates.
        /// </summary>
        private void ProcessIndicators(ref CurrentInfo data, bool addIndicator, IndicatorType indicatorType, UIIndicatorType uiIndicatorType, bool processWorkerItself)
        {
            var workerBuildingAlreadyHasIndicator = _indicatorReferenceDataRO.HasComponent(data.WorkerBuildingEntity);
            var workerAlreadyHasIndicator = _indicatorReferenceDataRO.HasComponent(data.WorkerEntity);

            if (addIndicator)
            {
                if (!workerBuildingAlreadyHasIndicator || !IndicatorsUtility.HasIndicatorBuilding(indicatorType, _indicatorReferenceDataRO[data.WorkerBuildingEntity], _linkedEntityGroupBufferRO, _indicatorViewTypeDataRO))
                {
                    IndicatorsUtility.AddIndicator(data.ChangeBufferCommands, indicatorType, data.WorkerBuildingEntity);
                    IndicatorsUtility.AddUiIndicator(data.ChangeBufferCommands, uiIndicatorType, data.WorkerBuildingEntity);
                }
            } else if (workerBuildingAlreadyHasIndicator && IndicatorsUtility.HasIndicatorBuilding(indicatorType, _indicatorReferenceDataRO[data.WorkerBuildingEntity], _linkedEntityGroupBufferRO, _indicatorViewTypeDataRO))
            {
                IndicatorsUtility.RemoveIndicator(data.ChangeBufferCommands, indicatorType, data.WorkerBuildingEntity);
                IndicatorsUtility.RemoveUiIndicator(data.ChangeBufferCommands, uiIndicatorType, data.WorkerBuildingEntity);
            }

            // When processWorkerItself is false the else branch runs, so a matching indicator on
            // the worker unit is removed even while the building receives one. Unit presence is
            // checked through the indicator pool, not through linked entities.
            if (processWorkerItself & addIndicator)
            {
                if (!workerAlreadyHasIndicator || !IndicatorsUtility.HasIndicatorUnit(indicatorType, _indicatorReferenceDataRO[data.WorkerEntity], _indicatorPoolBufferRO))
                {
                    IndicatorsUtility.AddIndicator(data.ChangeBufferCommands, indicatorType, data.WorkerEntity);
                }
            } else if (workerAlreadyHasIndicator && IndicatorsUtility.HasIndicatorUnit(indicatorType, _indicatorReferenceDataRO[data.WorkerEntity], _indicatorPoolBufferRO))
            {
                IndicatorsUtility.RemoveIndicator(data.ChangeBufferCommands, indicatorType, data.WorkerEntity);
            }
        }

        /// <summary>
        /// The site and both path end points come from the construction pair map. A builder without
        /// an entry walks home if it is outside, and otherwise stays inside without changes.
        /// </summary>
        private void SearchBuildingForConstructionInQueue(ref CurrentInfo data)
        {
            FindBuildingForConstruction(ref data, out var workerPosition, out var closestBuildingForConstruction, out var closestBuildingForConstructionPosition);

            if (closestBuildingForConstruction == Entity.Null)
            {
                if (!data.IsInside)
                    BackToWorkerPlace(ref data, false);

                return;
            }
            
            // A paired site clears any NoPath indicator on a non-simple builder and its building.
            if (!data.IsSimpleWorker)
                ProcessIndicators(ref data, false, IndicatorType.NoPath, UIIndicatorType.NoPath, true);

            // The site's ConstructionWorkCollector counts builders heading to it. It is indexed
            // without a HasComponent test, so every paired building must carry that component.
            var collector = _constructionWorkCollectorDataRW[closestBuildingForConstruction];
            collector.IncreaseReserve();
            _constructionWorkCollectorDataRW[closestBuildingForConstruction] = collector;
            
            ApplyNewTargets(ref data, workerPosition, closestBuildingForConstruction, closestBuildingForConstructionPosition);
        }

        /// <summary>
        /// Finds a reachable free grass cell inside the building's work radius and marks it
        /// Reserved in the cell map at once, so no later forester in this run picks the same cell.
        /// It then sends the worker there with Entity.Null as the target entity.
        /// </summary>
        private void SearchFreeCellForPlanting(ref CurrentInfo data)
        {
            if (!CalculateWorkerMapPosition(ref data, out var workerPoints, out var workerRegions, out var workerAreas))
                return;
            
            CalculateSearchAnchorAndRadius(ref data, out var anchorPosition, out var radius, out var isOddBuilding);

            if (!FindClosestCellForPlant(anchorPosition, isOddBuilding, radius, workerPoints, workerRegions, workerAreas, out var workerPosition, out var closestCellPosition, out var closestCellMapIndex))
            {
                if (!data.IsInside)
                    BackToWorkerPlace(ref data, false);

                return;
            }
            
            SetCellMapValue(closestCellMapIndex, GlobalMapCellFlags.Reserved);
            
            ApplyNewTargets(ref data, workerPosition, Entity.Null, closestCellPosition);
        }

        /// <summary>
        /// Returns false only when nothing was found and no disaster blocked the search; callers
        /// pass the negation as the no-resource indicator flag. An unresolved map position also
        /// returns true, so no indicator appears. Example: a woodcutter with no tree gets false,
        /// and NoTreesInRange is added.
        /// </summary>
        private bool SearchResourceForTransfer<TResource, TResourceReserve>(ref CurrentInfo data, SpatialSearchMap map, ComponentDataFromEntity<TResource> resourceData, ComponentDataFromEntity<TResourceReserve> reserveData, bool withDisasterCheck)
            where TResource: unmanaged, IComponentData, IGatherableResource
            where TResourceReserve: unmanaged, IComponentData, IResourceReserve
        {
            if (!CalculateWorkerMapPosition(ref data, out var workerPoints, out var workerRegions, out var workerAreas))
                return true;
            
            var closestResource = Entity.Null;
            var closestResourcePosition = float2.zero;
            var workerPosition = float2.zero;
            // Computed for every caller, but it only matters when withDisasterCheck is true.
            var disasterCheck = DisasterCheckBerryPicker(ref data);

            // Non-short-circuit or: the search runs when no check is wanted or the current
            // disaster allows gathering.
            if (!withDisasterCheck | disasterCheck)
            {
                CalculateSearchAnchorAndRadius(ref data, out var anchorPosition, out var radius, out var isOddBuilding);
                
                FindClosestResource(map, anchorPosition, isOddBuilding, radius, workerPoints, workerRegions, workerAreas,
                    out workerPosition, out closestResource, out closestResourcePosition, resourceData, reserveData);
            }

            if (closestResource == Entity.Null)
            {
                if (!data.IsInside)
                    BackToWorkerPlace(ref data, false);
                // Idle animation is only applied to workers that were inside; for others the call
                // returns at once.
                SetWorkerIdleAnimationOnWorkerPlace(ref data);

                // Example: a berry picker during drought has disasterCheck false, so the search is
                // skipped and this returns true. A berry picker with no bush in range and no
                // drought returns false.
                return withDisasterCheck && !disasterCheck;
            }
            
            // Workers on this path carry nothing, so ApplyReserves adds one unit to the resource's
            // reserve.
            ApplyReserves(ref data, closestResource, reserveData);
            
            ApplyNewTargets(ref data, workerPosition, closestResource, closestResourcePosition);

            return true;
        }

        /// <summary>
        /// Routes a carrying worker to a storage and reserves room for its whole load. Example: a
        /// worker carrying 3 stone raises the chosen storage's StoneReserve by 3. Without a
        /// reachable storage, an outside worker heads home and one inside stays put.
        /// </summary>
        private void SearchStorageForTransfer<TReserve>(ref CurrentInfo data, NativeArray<Entity> storageEntities, ComponentDataFromEntity<TReserve> reserveData) where TReserve : unmanaged, IComponentData, IResourceReserve
        {
            FindClosestStorage(ref data, storageEntities, out var workerPosition, out var closestStorage, out var closestStoragePosition);
               
            if (closestStorage == Entity.Null)
            {
                if (!data.IsInside)
                    BackToWorkerPlace(ref data, false);
                   
                return;
            }
            
            if (!data.IsSimpleWorker)
                ProcessIndicators(ref data, false, IndicatorType.NoPath, UIIndicatorType.NoPath, true);

            ApplyReserves(ref data, closestStorage, reserveData);
               
            ApplyNewTargets(ref data, workerPosition, closestStorage, closestStoragePosition);
        }

        /// <summary>
        /// Used for DirtyWood: checks that the worker can reach the given building and sends it
        /// there. On failure it shows NoPath, sets idle animation and stops navigation.
        /// </summary>
        private void CheckProcessBuildingReachability(ref CurrentInfo data, Entity processBuilding)
        {
            // Cleared before the single path search below, since earlier searches leave their sets
            // filled.
            _searchSetUtility.ClearOpenCloseSet();

            var workerAreaTargetPosition = (float2)float.MaxValue;
            var minDist = int.MaxValue;
            var processBuildingData = _buildingBaseDataRO[processBuilding];
            var fromWorldPosition = data.Position;
            var isPathCompleted = false;

            // For a worker inside, the layer switch, IsInside removal and move to the exit point
            // are recorded before the path result is known. The worker therefore leaves its
            // building whether or not a path is found.
            if (data.IsInside)
            {
                LayerSwitchRequest.SwitchFriendlyLayer(_commandBuffer, data.WorkerEntity, true, _layers);
                _commandBuffer.RemoveComponent<IsInside>(data.WorkerEntity);
                var workerMapBounds = _buildingBaseDataRO[data.WorkerBuildingEntity].currentMapWorldBounds;
                // Searches from building bounds to building bounds. fromWorldPosition is updated
                // to the start point on the worker's side, and workerAreaTargetPosition receives
                // the end point.
                _globalMap.GetClosestRegionPathToBuilding(workerMapBounds, processBuildingData.currentMapWorldBounds,
                    _searchSetUtility, ref minDist, ref fromWorldPosition, ref workerAreaTargetPosition,
                    out isPathCompleted);
                _commandBuffer.SetComponent(data.WorkerEntity, new Translation() { Value = fromWorldPosition.ToF3() });
            }
            else
            {
                _globalMap.GetClosestRegionPathToBuilding(fromWorldPosition, processBuildingData.currentMapWorldBounds,
                    _searchSetUtility, ref minDist, ref workerAreaTargetPosition, out isPathCompleted, false);
            }

            if (!isPathCompleted)
            {
                if (!data.IsSimpleWorker)
                    ProcessIndicators(ref data, true, IndicatorType.NoPath, UIIndicatorType.NoPath, true);

                WorkersUtility.SetWorkerIdleType(data.WorkerEntity, data.AnimationType, _commandBuffer, data.CatchResource, true, _elapsedTime);
                    
                ApplyPathState(ref data, workerAreaTargetPosition, false);
                
                return;
            }
                
            if (!data.IsSimpleWorker)
                ProcessIndicators(ref data, false, IndicatorType.NoPath, UIIndicatorType.NoPath, true);
                
            ApplyNewTargets(ref data, fromWorldPosition, processBuilding, workerAreaTargetPosition);
        }

        /// <summary>
        /// The amount is the carried count for delivering workers and 1 for gatherers. Example: a
        /// worker carrying 4 food reserves 4 at the chosen storage.
        /// </summary>
        private void ApplyReserves<TReserve>(ref CurrentInfo data, Entity entityTarget, ComponentDataFromEntity<TReserve> reserveData) where TReserve : unmanaged, IComponentData, IResourceReserve
        {
            if (reserveData.HasComponent(entityTarget))
            {
                var reserve = reserveData[entityTarget];
                reserve.IncreaseReserve(data.CatchResource ? data.CatchResourceCount : 1);
                reserveData[entityTarget] = reserve;
            }
            else
            {
                // When the target has no reserve component yet it is added through the buffer, with
                // the same count, and remembered so the same frame does not pick it again.
                var reserve = default(TReserve);
                reserve.IncreaseReserve(data.CatchResource ? data.CatchResourceCount : 1);
                _commandBuffer.AddComponent(entityTarget, reserve);
                _reservedThroughBufferResources.Add(entityTarget);
            }
        }

        /// <summary>
        /// Order matters: the worker first leaves its building or cancels its trip home, then gets
        /// its WorkerTarget, then a navigation request to the same point.
        /// </summary>
        private void ApplyNewTargets(ref CurrentInfo data, float2 workerPosition, Entity entityTarget, float2 targetPosition)
        {
            ClearInside(ref data, workerPosition);
            
            ApplyWorkerTarget(ref data, entityTarget, targetPosition);
            
            ApplyPathState(ref data, targetPosition, true);
        }
        
        /// <summary>
        /// The point is the floor of the building's ground position. Example: translation x 12.7, z
        /// 3.2 gives (12, 3). No navigation request is made.
        /// </summary>
        private void ApplyImmediateSelfTarget(ref CurrentInfo data)
        {
            _commandBuffer.AddComponent(data.WorkerEntity, new WorkerTarget()
            {
                target = data.WorkerBuildingEntity,
                point = (int2)math.floor(_translationDataRO[data.WorkerBuildingEntity].Value.xz)
            });
        }

        /// <summary>
        /// A negative index, as FindClosestCellForPlant returns when it finds nothing, or a flag
        /// already set, leaves the map as it is. Otherwise the bit is OR-ed in place through a
        /// local copy of the cell.
        /// </summary>
        private void SetCellMapValue(int cellIndex, GlobalMapCellFlags setMask)
        {
            if(cellIndex < 0 || _globalMap.FullCellMap[cellIndex].IsAllBitSet(setMask))
                return;
            
            var mapArray = _globalMap.FullCellMap;
            var value = mapArray[cellIndex];
            UtilityMethods.SetBit(ref value, setMask);
            mapArray[cellIndex] = value;
        }

        /// <summary>
        /// A worker inside is taken out at workerPosition, on the friendly layer. A worker walking
        /// home has that trip cancelled. A worker that is neither is left unchanged.
        /// </summary>
        private void ClearInside(ref CurrentInfo data, float2 workerPosition)
        {
            if (data.IsInside)
            {
                LayerSwitchRequest.SwitchFriendlyLayer(_commandBuffer, data.WorkerEntity, true, _layers);
                _commandBuffer.RemoveComponent<IsInside>(data.WorkerEntity);
                _commandBuffer.SetComponent(data.WorkerEntity, new Translation() { Value = workerPosition.ToF3() });
            }else if (data.ToInside)
            {
                _commandBuffer.RemoveComponent<ToInside>(data.WorkerEntity);
            }
        }
        
        /// <summary>
        /// isRequest false stops the agent, and targetPosition is then unused. Both results are
        /// written through the command buffer, so they apply after playback.
        /// </summary>
        private void ApplyPathState(ref CurrentInfo data, float2 targetPosition, bool isRequest)
        {
            Navigation.AgentTarget outTarget;
            Navigation.AgentStatus outStatus;
            if (isRequest)
                _navigationUtility.ForceRequest(targetPosition, out outTarget, out outStatus);
            else
                _navigationUtility.ForceStop(out outTarget, out outStatus);
            _commandBuffer.SetComponent(data.WorkerEntity, outTarget);
            _commandBuffer.SetComponent(data.WorkerEntity, outStatus);
        }

        /// <summary>
        /// Sends the worker toward its own building and marks it ToInside. If no path exists, it
        /// shows NoPath, sets idle animation and stops navigation.
        /// </summary>
        private void BackToWorkerPlace(ref CurrentInfo data, bool withSetAsTarget)
        {
            // A worker already on its way home that is still moving is left alone. This avoids
            // re-requesting the same trip on every search.
            if (data.ToInside && !data.PathStatusStanding)
                return;
    
            _searchSetUtility.ClearOpenCloseSet();

            var workerAreaTargetPosition = (float2)0;
            var minDist = int.MaxValue;
            var workerMapData = _buildingBaseDataRO[data.WorkerBuildingEntity];

            // Always searches from the worker's own position, even for workers marked inside.
            _globalMap.GetClosestRegionPathToBuilding(data.Position, workerMapData.currentMapWorldBounds, _searchSetUtility, ref minDist, ref workerAreaTargetPosition, out var isPathCompleted, false);
                
            if (!isPathCompleted)
            {
                if (!data.IsSimpleWorker)
                    ProcessIndicators(ref data, true, IndicatorType.NoPath, UIIndicatorType.NoPath, true);
                    
                WorkersUtility.SetWorkerIdleType(data.WorkerEntity, data.AnimationType, _commandBuffer, data.CatchResource, false, _elapsedTime);
                
                ApplyPathState(ref data, workerAreaTargetPosition, false);
                
                return;
            }
                
            if (!data.IsSimpleWorker)
                ProcessIndicators(ref data, false, IndicatorType.NoPath, UIIndicatorType.NoPath, true);

            // ToInside makes later calls return early until the agent stands still again.
            _commandBuffer.AddComponent<ToInside>(data.WorkerEntity);
                
            ApplyPathState(ref data, workerAreaTargetPosition, true);
                
            // Every call in this file passes false, so no WorkerTarget is added here.
            if (!data.IsSimpleWorker & withSetAsTarget)
                ApplyWorkerTarget(ref data, data.WorkerBuildingEntity, workerAreaTargetPosition);
        }

        /// <summary>
        /// Workers outside keep their current animation.
        /// </summary>
        private void SetWorkerIdleAnimationOnWorkerPlace(ref CurrentInfo data)
        {
            if(!data.IsInside)
                return;

            WorkersUtility.SetWorkerIdleType(data.WorkerEntity, data.AnimationType, _commandBuffer, false, false, _elapsedTime);
        }

        private void ApplyWorkerTarget(ref CurrentInfo data, Entity entityTarget, float2 targetPosition)
        {
            _commandBuffer.AddComponent(data.WorkerEntity, new WorkerTarget
            {
                target = entityTarget,
                point = (int2)math.floor(targetPosition)
            });
        }

        /// <summary>
        /// The checks run in order and short-circuit. A building with an empty source skips the
        /// resource check and its indicator updates. A failed resource check skips the disaster
        /// check. Starting work adds WorkerProcess, switches to the action animation and spends the
        /// required resource at once.
        /// </summary>
        private void ApplyWorkerProcess(ref CurrentInfo data)
        {
            if(data.SourceForProduceEmpty || !IsEnoughResourcesToStartProduce(ref data) || !DisasterCheck(ref data))
            {
                SetWorkerIdleAnimationOnWorkerPlace(ref data);
                return;
            }

            _commandBuffer.AddComponent(data.WorkerEntity, new WorkerProcess() { workStartTime = _elapsedTime });
            WorkersUtility.SetWorkerActionType(data.WorkerEntity, data.AnimationType, _commandBuffer, false, _elapsedTime);
            // Spent after WorkerProcess is queued, and written straight into the tracker, so a
            // second worker of the same kind in this run is checked against the reduced amount.
            SpentResourcesToStartProduce(ref data);
        }

        /// <summary>
        /// True means berry picking is allowed. Only DroughtAndPestilence forbids it, and any
        /// disaster type not listed throws ArgumentOutOfRangeException.
        /// </summary>
        private bool DisasterCheckBerryPicker(ref CurrentInfo data)
        {
            if (_currentDisasterSingletonEntity == Entity.Null)
                return true;
            
            var currentDisaster = _currentDisasterSingletonDataRO[_currentDisasterSingletonEntity].type;

            switch (currentDisaster)
            {
                case ScriptableObjectDefinitions.DisasterType.DeadlyCold:
                case ScriptableObjectDefinitions.DisasterType.SarangaRituals:
                    return true;
                
                case ScriptableObjectDefinitions.DisasterType.DroughtAndPestilence:
                    return false;
                
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Only reached for producing workers, whose building has ProducerBase as InitPerEntityData
        /// required. Under DroughtAndPestilence buildings producing Food may not start, while other
        /// products may.
        /// </summary>
        private bool DisasterCheck(ref CurrentInfo data)
        {
            if (_currentDisasterSingletonEntity == Entity.Null)
                return true;
            
            var productType = _producerBaseDataRO[data.WorkerBuildingEntity].value.Value.type;
            var currentDisaster = _currentDisasterSingletonDataRO[_currentDisasterSingletonEntity].type;

            switch (currentDisaster)
            {
                case ScriptableObjectDefinitions.DisasterType.DeadlyCold:
                case ScriptableObjectDefinitions.DisasterType.SarangaRituals:
                    return true;
                
                case ScriptableObjectDefinitions.DisasterType.DroughtAndPestilence:
                    return productType != ResourceType.Food;
                
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Returns whether the tracker holds enough of the required resource, and updates the
        /// matching indicator as a side effect. Only Wood and Iron are handled; any other required
        /// type throws ArgumentOutOfRangeException.
        /// </summary>
        private bool IsEnoughResourcesToStartProduce(ref CurrentInfo data)
        {
            if(!data.RequireResourceForProduce)
                return true;
            
            var workerProductData = _producerBaseDataRO[data.WorkerBuildingEntity].value.Value;
            var enoughResources = _resourcesContainer.Value.EnoughCurrentByType(workerProductData.requiredType, workerProductData.requiredAmount);

            switch (workerProductData.requiredType)
            {
                case ResourceType.Wood:
                    ProcessIndicators(ref data, !enoughResources, IndicatorType.NoWoodForConsume, UIIndicatorType.NoWoodForConsume, true);
                    break;
                case ResourceType.Iron:
                    // Iron passes false for processWorkerItself, so the indicator goes only on the
                    // building, and any NoIronForConsume on the worker unit is removed.
                    ProcessIndicators(ref data, !enoughResources, IndicatorType.NoIronForConsume, UIIndicatorType.NoIronForConsume, false);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return enoughResources;
        }
        
        private void SpentResourcesToStartProduce(ref CurrentInfo data)
        {
            if(!data.RequireResourceForProduce)
                return;
            
            var workerProductData = _producerBaseDataRO[data.WorkerBuildingEntity].value.Value;
            
            // NativeReference.Value returns a copy of the struct, so the spend only takes effect
            // once the copy is written back below.
            var resources = _resourcesContainer.Value;
            resources.SpentCurrentByType(workerProductData.requiredType, workerProductData.requiredAmount);
            _resourcesContainer.Value = resources;
        }

        /// <summary>
        /// Fills four start points with their region and area ids. For a worker inside these are
        /// its building's edge points; for one outside, all four lanes hold its own position.
        /// Returns false when no usable start exists, and callers then give up this run.
        /// </summary>
        private bool CalculateWorkerMapPosition(ref CurrentInfo data, out float2x4 workerPoints, out int4 workerRegions, out int4 workerAreas)
        {
            workerPoints = float2x4.zero;
            workerRegions = int4.zero;
            workerAreas = int4.zero;
            
            if (data.IsInside)
            {
                var bounds = _buildingBaseDataRO[data.WorkerBuildingEntity].currentMapWorldBounds;

                // GetBuildingEdgePoints returns one flag per edge point, and at least one must be
                // usable.
                if (!math.any(_globalMap.GetBuildingEdgePoints(bounds, out workerPoints, out workerRegions, out workerAreas)))
                    return false;
            }
            else
            {
                // Filling all four lanes with the same position lets the edge-based helpers below
                // treat an outside worker like a building.
                workerPoints.c0 = workerPoints.c1 = workerPoints.c2 = workerPoints.c3 = data.Position;
                workerRegions = _globalMap.GetRegionIdByPosition(workerPoints.c0);
              
                // Region -1 means the position is in no region, so no path search could start from
                // it.
                if (workerRegions.x == -1) 
                    return false;
                
                workerAreas = _globalMap.GetAreaIdByPosition(workerPoints.c0);
            }

            return true;
        }

        /// <summary>
        /// A building with WorkTargetLink searches around the linked point, with the floored work
        /// radius and the odd flag forced on. Otherwise the anchor is the building's own position,
        /// and the odd flag and radius are derived from its width and length by the helper, which
        /// may change the radius.
        /// </summary>
        private void CalculateSearchAnchorAndRadius(ref CurrentInfo data, out float2 anchorPosition, out int radius, out bool isOddBuilding)
        {
            isOddBuilding = false;
            anchorPosition = float2.zero;
            radius = 0;
            
            if (_workTargetLinkDataRO.HasComponent(data.WorkerBuildingEntity))
            {
                isOddBuilding = true;
                anchorPosition = _workTargetLinkDataRO[data.WorkerBuildingEntity].Point;
                radius = (int)math.floor(_workRadiusDataRO[data.WorkerBuildingEntity].Value);
            }
            else
            {
                var radiusRaw = _workRadiusDataRO[data.WorkerBuildingEntity];
                var worldPositionRaw = _translationDataRO[data.WorkerBuildingEntity];
                var buildingBaseDataRaw = _buildingBaseDataRO[data.WorkerBuildingEntity];
                
                radius = radiusRaw.Value;
                anchorPosition = worldPositionRaw.Value.xz;
                
                isOddBuilding = UtilityMethods.GetIsOddBuildingAndModifyRadius(buildingBaseDataRaw.value.Value.width, buildingBaseDataRaw.value.Value.length, ref radius);
            }
        }

        /// <summary>
        /// Only reads the precomputed pairing. Without an entry all outputs stay Null or zero,
        /// which the caller treats as no site.
        /// </summary>
        private void FindBuildingForConstruction(ref CurrentInfo data, out float2 workerPosition, out Entity closestBuildingForConstruction, out float2 closestBuildingForConstructionPosition)
        {
            // находим ближайшее здание и позицию
            closestBuildingForConstruction = Entity.Null;
            closestBuildingForConstructionPosition = float2.zero;
            workerPosition = float2.zero;
            
            if (!_constructionPairMapRO.ContainsKey(data.WorkerEntity))
                return;
            
            closestBuildingForConstruction = _constructionPairMapRO[data.WorkerEntity].Building;
            closestBuildingForConstructionPosition = _constructionPairMapRO[data.WorkerEntity].TargetPosition;
            workerPosition = _constructionPairMapRO[data.WorkerEntity].BuilderPosition;
        }
        
        /// <summary>
        /// Walks the cell map around the anchor and returns true when at least one acceptable cell
        /// is reachable. The outputs hold the last such cell, with its exit and arrival points.
        /// closestCellMapIndex stays -1 when nothing is found.
        /// </summary>
        private bool FindClosestCellForPlant(float2 anchorPosition, bool isOddBuilding, int radius, float2x4 workerPoints, int4 workerRegions, int4 workerAreas, out float2 workerPosition, out float2 closestCellPosition, out int closestCellMapIndex)
        {
            var closestCellFound = false;
            closestCellMapIndex = -1;
            closestCellPosition = float2.zero;
            workerPosition = float2.zero;
            var minDist = int.MaxValue;
            
            var mapWaveSearch = new WaveSearchIterator<GlobalMapCellFlags>(_globalMap.FullCellMap, _globalMap.CellSize, _globalMap.MapFullCellSize, anchorPosition, radius);

            do
            {
                // A cell must be walkable grass with no forest, single tree, berry bush or
                // reservation; a failed Current read is skipped as well.
                if(!mapWaveSearch.Current(out var cellFlag) || !cellFlag.IsAllBitSet(GlobalMapCellFlags.Walkable) || !cellFlag.IsAllBitSet(GlobalMapCellFlags.Grass) || cellFlag.IsAnyBitSet(GlobalMapCellFlags.LightForest | GlobalMapCellFlags.HardForest | GlobalMapCellFlags.SingleTree | GlobalMapCellFlags.BerryBush | GlobalMapCellFlags.Reserved))
                    continue;
                
                mapWaveSearch.CurrentWorldPosition(out var cellPosition);
                // Snaps the position to its cell's corner. Example: cell size 2 and position (5.3,
                // 7.9) give (4, 6), so the tested rectangle spans (4, 6) to (6, 8).
                var clampedCellPosition = math.floor(cellPosition / _globalMap.CellSize) * _globalMap.CellSize;
                
                // The iterator's square range is narrowed to the circular work radius, measured in
                // cells and shaped by the odd flag.
                if (!UtilityMethods.CircleIntersectRect(new int4((int2)clampedCellPosition, (int2)clampedCellPosition + _globalMap.CellSize), anchorPosition, radius, _globalMap.CellSize, isOddBuilding))
                    continue;

                var cellPoint = new float2x4() { c0 = cellPosition, c1 = cellPosition, c2 = cellPosition, c3 = cellPosition };
                var cellRegions = (int4)_globalMap.GetRegionIdByPosition(cellPoint.c0);
                if (cellRegions.x == -1)
                    continue;

                var cellAreas = (int4)_globalMap.GetAreaIdByPosition(cellPoint.c0);

                // Pairs one of the worker's start points with the cell in a shared area and yields
                // the two regions to connect. Without such a pair the cell is skipped.
                if (!GlobalMap.GetStartEndPointsForBuildingsEdges(workerAreas, cellAreas, workerPoints, out var startPoint, workerRegions, out var startRegion, out _, cellPoint, out var endPoint, cellRegions, out var endRegion, out _))
                    continue;

                _searchSetUtility.ClearOpenCloseSet();

                // minDist is passed by reference and kept across all candidates, so its value
                // carries from one path search to the next.
                UtilityMethods.FindRegionsPath(ref minDist, _searchSetUtility, _globalMap.Regions, _globalMap.Links, endRegion, startRegion, out var isPathCompleted);
                
                if(!isPathCompleted) 
                    continue;

                // Each later success overwrites the earlier one, so the result is the last
                // candidate whose search reports a completed path.
                mapWaveSearch.CurrentIndex(out closestCellMapIndex);
                closestCellFound = true;
                closestCellPosition = endPoint;
                workerPosition = startPoint;
            } while (mapWaveSearch.MoveNext());

            return closestCellFound;
        }
        
        /// <summary>
        /// Iterates the spatial map around the anchor and keeps the last resource that is not
        /// exhausted, inside the circular radius and reachable by the region path search. The
        /// outputs stay Null or zero when none qualifies.
        /// </summary>
        private void FindClosestResource<TResource, TReserve>(
            SpatialSearchMap map, float2 anchorPosition, bool isOddBuilding, int radius, float2x4 workerPoints,
            int4 workerRegions, int4 workerAreas, out float2 workerPosition, out Entity closestResource,
            out float2 closestResourcePosition, ComponentDataFromEntity<TResource> resourceData,
            ComponentDataFromEntity<TReserve> reserveData)
            where TResource : unmanaged, IComponentData, IGatherableResource where TReserve: unmanaged, IComponentData, IResourceReserve
        {
            closestResource = Entity.Null;
            closestResourcePosition = float2.zero;
            workerPosition = float2.zero;
            
            var minDist = int.MaxValue;

            // The spatial map range is in world units, hence the radius in cells times cell size;
            // the circle test below takes the radius in cells.
            map.BeginIterate(anchorPosition, radius * _globalMap.CellSize);
            
            while (map.Iterate(out var resourceEmpty, out _))
            {
                if (resourceEmpty)
                    continue;
                
                // Empty slots in the spatial map hold the default entity and are skipped.
                if (map.GetCurrentEntitySingle() == default(Entity))
                    continue;
                
                // Resources reserved through the buffer in this run have no reserve in the lookup
                // yet, so they are excluded outright.
                if(_reservedThroughBufferResources.Contains(map.GetCurrentEntitySingle()))
                    continue;

                var currentResourceEntity = map.GetCurrentEntitySingle();

                if (reserveData.HasComponent(currentResourceEntity))
                {
                    // A field-less TResource has size 1 and counts as one unit. Example: a
                    // resource with CurrentAmount 3 and reserve 2 still has 1 free and is
                    // considered; with reserve 3 it is skipped.
                    var allResourceCount = UnsafeUtility.SizeOf<TResource>() > 1 ? resourceData[currentResourceEntity].CurrentAmount() : 1;
                    var reserved = reserveData[currentResourceEntity].CurrentReserve();

                    if (allResourceCount - reserved <= 0)
                        continue;
                }

                var localTransform = _translationDataRO[currentResourceEntity];
                // Same cell snapping as in FindClosestCellForPlant, applied to the resource
                // position before the circle test.
                var clampedTransform = math.floor(localTransform.Value.xz / _globalMap.CellSize) * _globalMap.CellSize;
                
                if (!UtilityMethods.CircleIntersectRect(new int4((int2)clampedTransform, (int2)clampedTransform + _globalMap.CellSize), anchorPosition, radius, _globalMap.CellSize, isOddBuilding))
                    continue;

                var resourcePosition = new float2x4() { c0 = localTransform.Value.xz, c1 = localTransform.Value.xz, c2 = localTransform.Value.xz, c3 = localTransform.Value.xz };
                var resourceRegions = (int4)_globalMap.GetRegionIdByPosition(resourcePosition.c0);
                
                if(resourceRegions.x == -1)
                    continue;
                
                var resourceAreas = (int4)_globalMap.GetAreaIdByPosition(resourcePosition.c0);
                
                if (!GlobalMap.GetStartEndPointsForBuildingsEdges(workerAreas, resourceAreas, workerPoints, out var startPoint, workerRegions, out var startRegion, out _, resourcePosition, out var endPoint, resourceRegions, out var endRegion, out _))
                    continue;
                
                _searchSetUtility.ClearOpenCloseSet();
                
                // The shared minDist works as in the planting search, and again the last completed
                // candidate wins.
                UtilityMethods.FindRegionsPath(ref minDist, _searchSetUtility, _globalMap.Regions, _globalMap.Links, endRegion, startRegion, out var isPathCompleted);

                if(!isPathCompleted)
                    continue;
                
                closestResource = currentResourceEntity;
                closestResourcePosition = endPoint;
                workerPosition = startPoint;
            }
        }
        
        /// <summary>
        /// Tries every storage in the list, skipping those refused by CheckStorageNotAllowed, and
        /// keeps the last one with a completed path. It returns the worker's start point, the
        /// storage, and the arrival point.
        /// </summary>
        private void FindClosestStorage(ref CurrentInfo data, NativeArray<Entity> storageEntities, out float2 workerPosition, out Entity closestStorage, out float2 closestStoragePosition)
        {
            workerPosition = float2.zero;
            closestStorage = Entity.Null;
            closestStoragePosition = float2.zero;
            
            // Building bounds are only needed for a worker inside. Outside, the search starts from
            // the worker's own position.
            var workerMapBounds = data.IsInside ? _buildingBaseDataRO[data.WorkerBuildingEntity].currentMapWorldBounds : int4.zero;
            var minDist = int.MaxValue;

            for (var i = 0; i < storageEntities.Length; i++)
            {
                var currentStorageEntity = storageEntities[i];
                var storageBaseData = _buildingBaseDataRO[currentStorageEntity];
                var storageData = _storageBaseDataRO[currentStorageEntity];
                
                if (CheckStorageNotAllowed(storageData, currentStorageEntity, data.CatchResourceType))
                    continue;

                _searchSetUtility.ClearOpenCloseSet();

                var workerAreaTargetPosition = (float2)float.MaxValue;
                // Reset per storage, because the inside-building search overwrites it with the
                // exit point it chose.
                var startPosition = data.Position; 
                bool isPathCompleted;
                
                if (data.IsInside)
                    _globalMap.GetClosestRegionPathToBuilding(workerMapBounds, storageBaseData.currentMapWorldBounds, _searchSetUtility, ref minDist, ref startPosition, ref workerAreaTargetPosition, out isPathCompleted);
                else
                    _globalMap.GetClosestRegionPathToBuilding(startPosition, storageBaseData.currentMapWorldBounds, _searchSetUtility, ref minDist, ref workerAreaTargetPosition, out isPathCompleted, false);
                
                if(!isPathCompleted) 
                    continue;

                closestStorage = currentStorageEntity;
                closestStoragePosition = workerAreaTargetPosition;
                workerPosition = startPosition;
            }
        }

        /// <summary>
        /// Returns true when the storage cannot accept one more unit of the resource. The free
        /// amount is capacity minus rounded-up stock minus reserves. The stock and reserve lookups
        /// are indexed directly, so every listed storage must carry them.
        /// </summary>
        private bool CheckStorageNotAllowed(StorageBase storageBase, Entity storageEntity, ResourceType resourceType)
        {
            switch (resourceType)
            {
                case ResourceType.Food:
                    // Example: capacity 10, stored 8.2 rounded up to 9, reserve 1, gives 0 free,
                    // which is below 1, so the storage is refused.
                    return storageBase.value.Value.foodCapacity - math.ceil(_foodStorageDataRO[storageEntity].stored) - _foodReserveDataRW[storageEntity].reserved < 1;
                
                case ResourceType.Corpse:
                    return storageBase.value.Value.corpseCapacity - math.ceil(_corpseStorageDataRO[storageEntity].stored) - _corpseReserveDataRW[storageEntity].reserved < 1;
                
                // Wood, stone and iron share one capacity. Example: capacity 20, wood 5.5 rounded
                // to 6 with reserve 2, stone 4 with reserve 0, iron 3 with reserve 1, leaves 4
                // free, so the storage is allowed.
                case ResourceType.Wood:
                    return  _woodRestrictionDataRO.HasComponent(storageEntity) || 
                            storageBase.value.Value.woodStoneIronCapacity - math.ceil(_woodStorageDataRO[storageEntity].stored) - _woodReserveDataRW[storageEntity].reserved -
                            math.ceil(_stoneStorageDataRO[storageEntity].stored) - _stoneReserveDataRW[storageEntity].reserved - 
                            math.ceil(_ironStorageDataRO[storageEntity].stored) - _ironReserveDataRW[storageEntity].reserved < 1;
                
                case ResourceType.Stone:
                    return _stoneRestrictionDataRO.HasComponent(storageEntity) || 
                           storageBase.value.Value.woodStoneIronCapacity - math.ceil(_woodStorageDataRO[storageEntity].stored) - _woodReserveDataRW[storageEntity].reserved -
                           math.ceil(_stoneStorageDataRO[storageEntity].stored) - _stoneReserveDataRW[storageEntity].reserved - 
                           math.ceil(_ironStorageDataRO[storageEntity].stored) - _ironReserveDataRW[storageEntity].reserved < 1;
                
                case ResourceType.Iron:
                    return _ironRestrictionDataRO.HasComponent(storageEntity) || 
                           storageBase.value.Value.woodStoneIronCapacity - math.ceil(_woodStorageDataRO[storageEntity].stored) - _woodReserveDataRW[storageEntity].reserved -
                           math.ceil(_stoneStorageDataRO[storageEntity].stored) - _stoneReserveDataRW[storageEntity].reserved - 
                           math.ceil(_ironStorageDataRO[storageEntity].stored) - _ironReserveDataRW[storageEntity].reserved < 1;
                
                // Only the five types ProcessWorker routes here are checked, so any other type is
                // never refused.
                default:
                    return false;
            }
        }
        
        #endregion
    }
}
