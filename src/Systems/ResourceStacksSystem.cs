/*
 * Keeps the visible resource objects attached to storage buildings in step with the amounts those
 * buildings hold, and switches the full-storage indicators on and off. On each update the system
 * first decides whether the on-storage resource entities changed, and if so rebuilds a multi-map
 * from storage to resource entity. It then uses up any refresh triggers and runs chunk processors
 * for wood/stone/iron storages, for bones storages (Undead faction only) and for granaries, all
 * chained on one job dependency. A processor acts only on chunks whose storage components were
 * written since this system last ran. It moves the existing view entities into place, queues the
 * extra ones for destruction and queues spawning of the missing ones. Spawning also queues a
 * refresh trigger for the storage, so a later update writes that storage's components again and
 * lays out the new clones.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility.EntityCommands;
using ScriptableObjectDefinitions;
using Systems.ComponentSystemGroups;
using Systems.IndicatorsSystems;
using Utility.EnumsStorage;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Door407.Integrations.Runtime;

namespace Systems
{
    /// <summary>
    /// Runs in ResourceDeliveryGroup. It turns stored amounts into piles of view entities and adds
    /// or removes the StorageFull, BonesStorageFull and FoodStorageFull indicators.
    /// </summary>
    [UpdateInGroup(typeof(ResourceDeliveryGroup))]
    public class ResourceStacksSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Size of one pile layer for each resource type. Columns fill first, then rows, and then a
        /// new level starts above. A wood pile holds 5 × 2 = 10 items per level.
        /// </summary>
        private const int WoodRowsCount = 2;
        private const int WoodColumnsCount = 5;
        private const int StoneRowsCount = 2;
        private const int StoneColumnsCount = 4;
        private const int IronRowsCount = 3;
        private const int IronColumnsCount = 4;

        /// <summary>
        /// Resource view entities that sit on a storage. Each has a Parent and OnStorage plus at
        /// least one resource-type tag, and its Parent value is the storage the map files it under.
        /// </summary>
        private EntityQuery _resourcesOnStorage;
        /// <summary>
        /// Maps a storage entity to its resource view entities and is read by the processors. It is
        /// rebuilt from scratch only on updates where the on-storage entity count or chunk order
        /// changed; otherwise the contents from the previous update are reused.
        /// </summary>
        private NativeParallelMultiHashMap<Entity, Entity> _buildingResourcesMap;
        /// <summary>
        /// Cached parallel writer that PopulateResourcesMapDeferredJob uses to add entries from
        /// several chunks at once.
        /// </summary>
        private NativeParallelMultiHashMap<Entity, Entity>.ParallelWriter _buildingResourcesMapParallel;
        /// <summary>
        /// Chunks that PopulateResourcesMapDeferredJob walks this update, which is either every
        /// chunk of _resourcesOnStorage or none. A job fills it, so its length is known only when
        /// the deferred job runs.
        /// </summary>
        private NativeList<ArchetypeChunk> _chunksToProcess;
        /// <summary>
        /// Entity count of _resourcesOnStorage seen on the previous update. It is kept in a native
        /// container so the Burst job that compares and updates it can write to it.
        /// </summary>
        private NativeReference<int> _lastQueryCount;
        private EntityQuery _bonesStoragesQuery;
        private EntityQuery _storagesQuery;
        private EntityQuery _granaryQuery;

        protected override void OnCreateSimulation()
        {
            // Granaries are storages with FoodStorage. Entities tagged InConstruction, Market or
            // CurrentBuildingForConstruction are left out, and the two queries below use the same
            // exclusions.
            _granaryQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<StorageBase>(), ComponentType.ReadOnly<FoodStorage>() },
                None = new[] { ComponentType.ReadOnly<InConstruction>(), ComponentType.ReadOnly<Market>(),
                ComponentType.ReadOnly<CurrentBuildingForConstruction>() }
            });

            // Only storages that have all three of WoodStorage, StoneStorage and IronStorage
            // match. StorageProcessor reads all three arrays without checking that they exist.
            _storagesQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<StorageBase>(), ComponentType.ReadOnly<WoodStorage>(),
              ComponentType.ReadOnly<StoneStorage>(), ComponentType.ReadOnly<IronStorage>()},
                None = new[] { ComponentType.ReadOnly<InConstruction>(), ComponentType.ReadOnly<Market>(),
                ComponentType.ReadOnly<CurrentBuildingForConstruction>()  }
            });

            _bonesStoragesQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<BonesStorage>() },
                None = new[] { ComponentType.ReadOnly<InConstruction>(), ComponentType.ReadOnly<Market>(),
                ComponentType.ReadOnly<CurrentBuildingForConstruction>()  }
            });

            _resourcesOnStorage = GetEntityQuery(new EntityQueryDesc()
            {
                All = new[] { ComponentType.ReadOnly<Parent>(), ComponentType.ReadOnly<OnStorage>() },
                Any = new[] { ComponentType.ReadOnly<Wood>(), ComponentType.ReadOnly<Food>(), ComponentType.ReadOnly<Stone>(), ComponentType.ReadOnly<Iron>(), ComponentType.ReadOnly<Bone>() }
            });

            // The system skips updating unless both singletons exist, and OnUpdateSimulation reads
            // CurrentSettingsSingleton without further checks.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();

            // These containers persist across updates and are disposed in OnDestroy.
            _chunksToProcess = new NativeList<ArchetypeChunk>(Allocator.Persistent);
            _lastQueryCount = new NativeReference<int>(Allocator.Persistent);
            _lastQueryCount.Value = 0;
        }

        protected override void OnStartRunning()
        {
            // OnStartRunning can run again after the system stops and restarts. The guard keeps
            // the first map and its cached parallel writer instead of allocating a second map.
            if (_buildingResourcesMap.IsCreated) return;

            // The initial capacity is the entity count at this moment. The clearing job in
            // OnUpdateSimulation grows the capacity later if the count rises.
            _buildingResourcesMap = new NativeParallelMultiHashMap<Entity, Entity>(_resourcesOnStorage.CalculateEntityCountWithoutFiltering(), Allocator.Persistent);
            _buildingResourcesMapParallel = _buildingResourcesMap.AsParallelWriter();
        }

        protected override void OnDestroy()
        {
            if (_buildingResourcesMap.IsCreated)
                _buildingResourcesMap.Dispose();

            if (_chunksToProcess.IsCreated)
                _chunksToProcess.Dispose();

            if (_lastQueryCount.IsCreated)
                _lastQueryCount.Dispose();
        }

        /// <summary>
        /// Schedules, in order: the rebuild decision, the map clear, the map fill, trigger
        /// consumption, then the storage, bones and granary processors. Each step waits on the
        /// previous one through Dependency.
        /// </summary>
        protected override void OnUpdateSimulation()
        {
            // Once a win or lose state exists, no layout or indicator work is scheduled.
            if (HasSingleton<WinLoseSingleton>())
                return;

            // Counted on the main thread before any job runs. This number decides whether the map
            // is rebuilt and also sets its capacity.
            var queryCount = _resourcesOnStorage.CalculateEntityCountWithoutFiltering();
            var currentSettings = this.GetSingleton<CurrentSettingsSingleton>();
            var cellSize = currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize;
            var translationData = GetComponentDataFromEntity<Translation>(false);
            var rotationData = GetComponentDataFromEntity<Rotation>(false);
            // destroyBuffer is used for trigger cleanup. destroyBuffer1 is shared by the storage
            // and bones processors for extra view entities, and bufferStorage is shared by the
            // same two processors for spawns and indicators.
            var destroyBuffer = DestroyBufferSystem.CreateCommandBuffer().AsParallelWriter();
            var destroyBuffer1 = DestroyBufferSystem.CreateCommandBuffer().AsParallelWriter();
            var bufferStorage = ChangeBufferSystem.CreateCommandBuffer().AsParallelWriter();
            var bufferGranary = ChangeBufferSystem.CreateCommandBuffer().AsParallelWriter();
            // Local copies, so the lambdas capture the containers by value rather than through the
            // system instance.
            var resourcesMap = _buildingResourcesMap;
            var resourcesMapParallel = _buildingResourcesMapParallel;
            var prefabsMap = this.GetSingleton<PrefabsMapSingleton>().prefabsMap;
            var woodPrefab = prefabsMap[currentSettings.globalSettings.data.woodViewPrefab];
            var stonePrefab = prefabsMap[currentSettings.globalSettings.data.stoneViewPrefab];
            var ironPrefab = prefabsMap[currentSettings.globalSettings.data.ironViewPrefab];
            var foodStorageData = GetComponentDataFromEntity<FoodStorage>(false);
            var woodStorageData = GetComponentDataFromEntity<WoodStorage>(false);
            var stoneStorageData = GetComponentDataFromEntity<StoneStorage>(false);
            var ironStorageData = GetComponentDataFromEntity<IronStorage>(false);
            var bonesStorageData = GetComponentDataFromEntity<BonesStorage>(false);
            // The chunk array is filled asynchronously. Merging its handle into Dependency makes
            // the first job below wait until the array is ready.
            var chunks = _resourcesOnStorage.CreateArchetypeChunkArrayAsync(Allocator.TempJob, out var findQueryJob);
            Dependency = JobHandle.CombineDependencies(findQueryJob, Dependency);

            // Captured once. DidOrderChange and the processors' DidChange checks compare against
            // this version, so they see only writes made since the system last ran, including
            // writes made earlier in this update.
            var lastSystemVersion = LastSystemVersion;
            var chunksToProcess = _chunksToProcess;
            var lastQueryCount = _lastQueryCount;
            // Decides whether to rebuild the map: yes if the entity count differs from the last
            // update, or if any chunk's order changed since this system last ran. Example: a count
            // of 40 last update and 40 now with no order change leaves chunksToProcess empty, and
            // the old map is reused.
            Job
                .WithBurst()
                .WithCode(() =>
                {
                    chunksToProcess.Clear();
                    // The stored count is updated even when no rebuild happens, so the next update
                    // compares against this one.
                    var queryChanged = lastQueryCount.Value != queryCount;
                    lastQueryCount.Value = queryCount;
                    if (!queryChanged)
                    {
                        for (var i = 0; i < chunks.Length; i++)
                        {
                            if (chunks[i].DidOrderChange(lastSystemVersion))
                            {
                                queryChanged = true;
                                break;
                            }
                        }
                    }
                    // A rebuild always covers every chunk, because the map is cleared as a whole.
                    if (queryChanged)
                        chunksToProcess.AddRange(chunks);
                })
                .Schedule();

            Job
                .WithBurst()
                .WithCode(() =>
                {
                    // The second condition covers the last resource entity disappearing. The count
                    // changed, but with no chunks chunksToProcess is empty, and the stale entries
                    // still have to go. Example: 5 entities last update and 0 now gives
                    // chunks.Length 0 with a non-empty map, so the map is cleared.
                    if (chunksToProcess.Length > 0 || (chunks.Length == 0 && !resourcesMap.IsEmpty))
                    {
                        resourcesMap.Clear();
                        // Capacity only ever grows, so a falling count keeps the larger
                        // allocation.
                        if (resourcesMap.Capacity < queryCount)
                            resourcesMap.Capacity = queryCount;
                    }
                })
                .Schedule();

            // Runs one iteration per chunk in chunksToProcess, reading the list length when the
            // job starts. An empty list runs nothing and leaves last update's map in place.
            Dependency = new PopulateResourcesMapDeferredJob
            {
                chunksDeferred = chunksToProcess.AsDeferredJobArray(),
                entitiesTypeHandle = GetEntityTypeHandle(),
                parentsTypeHandle = GetComponentTypeHandle<Parent>(true),
                resourcesMapParallel = resourcesMapParallel
            }.Schedule(chunksToProcess, 1, Dependency);

            // Disposed once the jobs that read the array have finished.
            chunks.Dispose(Dependency);

            // Uses up the refresh triggers queued by SpawnResources. Writing each storage
            // component back unchanged bumps its chunk's change version, so the processors
            // scheduled after this treat that chunk as changed and lay out its storages again. The
            // parallel-for restriction is lifted because triggers run in parallel and write to
            // storage entities by random access.
            Entities
                .WithNativeDisableParallelForRestriction(foodStorageData)
                .WithNativeDisableParallelForRestriction(woodStorageData)
                .WithNativeDisableParallelForRestriction(stoneStorageData)
                .WithNativeDisableParallelForRestriction(ironStorageData)
                .WithNativeDisableParallelForRestriction(bonesStorageData)
                .WithAll<ResourceStackRefreshTrigger>()
                .ForEach((Entity e, int entityInQueryIndex, in ResourceStackRefreshTrigger trigger) =>
                {
                    if (foodStorageData.HasComponent(trigger.target))
                        foodStorageData[trigger.target] = foodStorageData[trigger.target];

                    if (woodStorageData.HasComponent(trigger.target))
                        woodStorageData[trigger.target] = woodStorageData[trigger.target];

                    if (stoneStorageData.HasComponent(trigger.target))
                        stoneStorageData[trigger.target] = stoneStorageData[trigger.target];

                    if (ironStorageData.HasComponent(trigger.target))
                        ironStorageData[trigger.target] = ironStorageData[trigger.target];

                    if (bonesStorageData.HasComponent(trigger.target))
                        bonesStorageData[trigger.target] = bonesStorageData[trigger.target];

                    // Each trigger is used once and then destroyed through the destroy buffer.
                    destroyBuffer.DestroyEntity(entityInQueryIndex, e);
                })
                .ScheduleParallel();

            var storageProcessor = new StorageProcessor
            {
                woodPrefab = woodPrefab,
                stonePrefab = stonePrefab,
                ironPrefab = ironPrefab,
                bufferStorage = bufferStorage,
                destroyBufferStorage = destroyBuffer1,
                cellSize = cellSize,
                entityHandle = GetEntityTypeHandle(),
                resourcesMap = resourcesMap,
                rotationData = rotationData,
                translationData = translationData,
                storageBaseHandle = GetComponentTypeHandle<StorageBase>(true),
                resourceStackHandle = GetComponentTypeHandle<ResourceStack>(true),
                woodStorageHandle = GetComponentTypeHandle<WoodStorage>(true),
                stoneStorageHandle = GetComponentTypeHandle<StoneStorage>(true),
                ironStorageHandle = GetComponentTypeHandle<IronStorage>(true),
                lastSystemVersion = LastSystemVersion,
                woodResource = GetComponentDataFromEntity<Wood>(true),
                stoneResource = GetComponentDataFromEntity<Stone>(true),
                ironResource = GetComponentDataFromEntity<Iron>(true),
                indicatorData = GetComponentDataFromEntity<IndicatorReference>(true),
                indicatorViewTypeData = GetComponentDataFromEntity<IndicatorViewType>(true),
                linkedEntityGroup = GetBufferFromEntity<LinkedEntityGroup>(true)
            };
            // Runs after the map fill and the trigger job through Dependency, so it reads the
            // finished map and sees the refresh writes.
            Dependency = storageProcessor.ScheduleParallel(_storagesQuery, Dependency);

            // Bones storages are processed only for the Undead faction; for other factions their
            // view entities are left as they are.
            if (currentSettings.missionConfiguration.faction == MissionConfiguration.GameFaction.Undead)
            {
                var bonesStorageProcessor = new BonesStorageProcessor
                {
                    bonesPrefab = prefabsMap[currentSettings.globalSettings.data.bonesPrefab],
                    bufferStorage = bufferStorage,
                    destroyBufferStorage = destroyBuffer1,
                    entityHandle = GetEntityTypeHandle(),
                    resourcesMap = resourcesMap,
                    rotationData = rotationData,
                    translationData = translationData,
                    storageBaseHandle = GetComponentTypeHandle<StorageBase>(true),
                    bonesHeapHandle = GetComponentTypeHandle<BonesHeap>(true),
                    bonesStorageHandle = GetComponentTypeHandle<BonesStorage>(true),
                    lastSystemVersion = LastSystemVersion,
                    indicatorData = GetComponentDataFromEntity<IndicatorReference>(true),
                    indicatorViewTypeData = GetComponentDataFromEntity<IndicatorViewType>(true),
                    boneResource = GetComponentDataFromEntity<Bone>(true),
                    linkedEntityGroup = GetBufferFromEntity<LinkedEntityGroup>(true),
                    random = GetSingleton<ThreadRandomSingleton>().Random
                };
                Dependency = bonesStorageProcessor.ScheduleParallel(_bonesStoragesQuery, Dependency);
            }

            // doGranaryFullAchievement is decided on the main thread because it queries the store
            // integration. The job only creates a trigger entity.
            var granaryProcessor = new GranaryProcessor
            {
                bufferGranary = bufferGranary,
                entityHandle = GetEntityTypeHandle(),
                storageBaseHandle = GetComponentTypeHandle<StorageBase>(true),
                foodStorageHandle = GetComponentTypeHandle<FoodStorage>(true),
                lastSystemVersion = LastSystemVersion,
                indicatorData = GetComponentDataFromEntity<IndicatorReference>(true),
                indicatorViewTypeData = GetComponentDataFromEntity<IndicatorViewType>(true),
                linkedEntityGroup = GetBufferFromEntity<LinkedEntityGroup>(true),
                doGranaryFullAchievement = currentSettings.missionConfiguration.AchievementsAllowed && StoreAPI.IntegrationEnabledAndReady && !StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_GRANARY_FULL")
            };
            // Chained after the bones processor, or after the storage processor when the bones
            // processor is not scheduled.
            Dependency = granaryProcessor.ScheduleParallel(_granaryQuery, Dependency);
        }

        /// <summary>
        /// Adds one map entry per resource entity in a chunk, keyed by the entity's Parent with the
        /// entity itself as the value. Several resources on one storage give several values under
        /// one key.
        /// </summary>
        [BurstCompile]
        internal struct PopulateResourcesMapDeferredJob : IJobParallelForDefer
        {
            [ReadOnly] public NativeArray<ArchetypeChunk> chunksDeferred;
            [ReadOnly] public ComponentTypeHandle<Parent> parentsTypeHandle;
            [ReadOnly] public EntityTypeHandle entitiesTypeHandle;
            [WriteOnly] public NativeParallelMultiHashMap<Entity, Entity>.ParallelWriter resourcesMapParallel;

            public void Execute(int index)
            {
                var chunk = chunksDeferred[index];
                var parents = chunk.GetNativeArray(parentsTypeHandle);
                var entities = chunk.GetNativeArray(entitiesTypeHandle);
                for (var j = 0; j < parents.Length; j++)
                    resourcesMapParallel.Add(parents[j].Value, entities[j]);
            }
        }

        /// <summary>
        /// Switches the FoodStorageFull indicator on granaries whose FoodStorage changed since this
        /// system last ran. It requests the granary-full achievement when the indicator is added.
        /// </summary>
        [BurstCompile]
        internal struct GranaryProcessor : IJobEntityBatchWithIndex
        {
            [ReadOnly] public uint lastSystemVersion;
            [ReadOnly] public ComponentTypeHandle<StorageBase> storageBaseHandle;
            [ReadOnly] public ComponentTypeHandle<FoodStorage> foodStorageHandle;
            [ReadOnly] public EntityTypeHandle entityHandle;
            [ReadOnly] public ComponentDataFromEntity<IndicatorReference> indicatorData;
            [ReadOnly] public ComponentDataFromEntity<IndicatorViewType> indicatorViewTypeData;
            [ReadOnly] public BufferFromEntity<LinkedEntityGroup> linkedEntityGroup;
            [ReadOnly] public bool doGranaryFullAchievement;

            public EntityCommandBuffer.ParallelWriter bufferGranary;

            public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
            {
                // The whole chunk is skipped unless some FoodStorage in it was written since
                // lastSystemVersion. A single write marks every granary in the chunk for
                // rechecking.
                if (!chunk.DidChange(foodStorageHandle, lastSystemVersion))
                    return;

                var entities = chunk.GetNativeArray(entityHandle);
                var storageBases = chunk.GetNativeArray(storageBaseHandle);
                var foodStorages = chunk.GetNativeArray(foodStorageHandle);
                var changeBufferParallelCommands = new CommandBufferParallelCommands(bufferGranary, chunkIndex);
                for (var i = 0; i < storageBases.Length; i++)
                {
                    var storageEntity = entities[i];
                    var storageBase = storageBases[i];
                    var storage = foodStorages[i].stored;
                    // The granary counts as full when stored is at or above capacity. Example:
                    // capacity 100 with 100 stored is full, while 99 stored goes to the else
                    // branch.
                    if (storageBase.value.Value.foodCapacity <= storage)
                    {
                        var add = true;
                        // Looks for an existing FoodStorageFull view in the LinkedEntityGroup of
                        // the indicator entity. If one is found, nothing is added, so the
                        // indicator and the achievement trigger are queued only while the granary
                        // has no such view.
                        if (indicatorData.HasComponent(storageEntity))
                        {
                            if (linkedEntityGroup.HasComponent(indicatorData[storageEntity].IndicatorEntity))
                            {
                                var items = linkedEntityGroup[indicatorData[storageEntity].IndicatorEntity];
                                for (var j = 0; j < items.Length; j++)
                                {
                                    if (indicatorViewTypeData.HasComponent(items[j].Value) &&
                                        indicatorViewTypeData[items[j].Value].Value == IndicatorType.FoodStorageFull)
                                    {
                                        add = false;
                                        break;
                                    }
                                }
                            }
                        }
                        if (add)
                        {
                            if (doGranaryFullAchievement)
                            {
                                var unlockFull = changeBufferParallelCommands.CreateEntity();
                                changeBufferParallelCommands.AddComponent<GranaryFullAchievementTrigger>(unlockFull);
                            }

                            IndicatorsUtility.AddIndicator(changeBufferParallelCommands, IndicatorType.FoodStorageFull, storageEntity);
                        }
                    }
                    else
                    {
                        // Below capacity, the indicator is removed only if a FoodStorageFull view
                        // currently exists, so nothing is queued for granaries that were never
                        // full.
                        if (storageBase.value.Value.foodCapacity > storage)
                        {
                            var remove = false;
                            if (indicatorData.HasComponent(storageEntity))
                            {
                                if (linkedEntityGroup.HasComponent(indicatorData[storageEntity].IndicatorEntity))
                                {
                                    var items = linkedEntityGroup[indicatorData[storageEntity].IndicatorEntity];
                                    for (var j = 0; j < items.Length; j++)
                                    {
                                        if (indicatorViewTypeData.HasComponent(items[j].Value) &&
                                            indicatorViewTypeData[items[j].Value].Value == IndicatorType.FoodStorageFull)
                                        {
                                            remove = true;
                                            break;
                                        }
                                    }
                                }
                            }
                            if (remove)
                                IndicatorsUtility.RemoveIndicator(changeBufferParallelCommands, IndicatorType.FoodStorageFull, storageEntity);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For storages whose wood, stone or iron amounts changed, switches StorageFull and
        /// arranges one view entity per stored unit into per-type piles across the storage
        /// footprint. It destroys the surplus and spawns the shortfall.
        /// </summary>
        [BurstCompile]
        internal struct StorageProcessor : IJobEntityBatchWithIndex
        {
            [ReadOnly] public Entity woodPrefab;
            [ReadOnly] public Entity stonePrefab;
            [ReadOnly] public Entity ironPrefab;
            [ReadOnly] public uint lastSystemVersion;
            [ReadOnly] public int cellSize;
            [ReadOnly] public ComponentTypeHandle<StorageBase> storageBaseHandle;
            [ReadOnly] public ComponentTypeHandle<ResourceStack> resourceStackHandle;
            [ReadOnly] public ComponentTypeHandle<WoodStorage> woodStorageHandle;
            [ReadOnly] public ComponentTypeHandle<StoneStorage> stoneStorageHandle;
            [ReadOnly] public ComponentTypeHandle<IronStorage> ironStorageHandle;
            [ReadOnly] public EntityTypeHandle entityHandle;
            [ReadOnly] public NativeParallelMultiHashMap<Entity, Entity> resourcesMap;
            [ReadOnly] public ComponentDataFromEntity<Wood> woodResource;
            [ReadOnly] public ComponentDataFromEntity<Stone> stoneResource;
            [ReadOnly] public ComponentDataFromEntity<Iron> ironResource;
            [ReadOnly] public ComponentDataFromEntity<IndicatorReference> indicatorData;
            [ReadOnly] public ComponentDataFromEntity<IndicatorViewType> indicatorViewTypeData;
            [ReadOnly] public BufferFromEntity<LinkedEntityGroup> linkedEntityGroup;
            /// <summary>
            /// Writes happen by entity rather than by chunk index. Each view entity sits in the map
            /// under its single Parent only.
            /// </summary>
            [NativeDisableParallelForRestriction] public ComponentDataFromEntity<Translation> translationData;
            [NativeDisableParallelForRestriction] public ComponentDataFromEntity<Rotation> rotationData;

            public EntityCommandBuffer.ParallelWriter bufferStorage;
            public EntityCommandBuffer.ParallelWriter destroyBufferStorage;

            public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
            {
                // The chunk is processed if any of the three storage components in it was written
                // since lastSystemVersion.
                if (!chunk.DidChange(woodStorageHandle, lastSystemVersion)
                    && !chunk.DidChange(stoneStorageHandle, lastSystemVersion)
                    && !chunk.DidChange(ironStorageHandle, lastSystemVersion)) return;
                var entities = chunk.GetNativeArray(entityHandle);
                var storageBases = chunk.GetNativeArray(storageBaseHandle);
                var woodStorages = chunk.GetNativeArray(woodStorageHandle);
                var stoneStorages = chunk.GetNativeArray(stoneStorageHandle);
                var ironStorages = chunk.GetNativeArray(ironStorageHandle);
                // Storages without ResourceStack still get indicator updates, but no view layout.
                var hasStack = chunk.Has(resourceStackHandle);
                var stacks = hasStack ? chunk.GetNativeArray(resourceStackHandle) : default;
                var changeBufferParallelCommands = new CommandBufferParallelCommands(bufferStorage, chunkIndex);
                for (var i = 0; i < storageBases.Length; i++)
                {
                    // Destroy and spawn commands use the entity's index in the query as their sort
                    // key. Indicator commands go through the wrapper built with chunkIndex.
                    var index = firstEntityIndex + i;
                    var storageEntity = entities[i];
                    var storageBase = storageBases[i];
                    var woodStorage = woodStorages[i];
                    var stoneStorage = stoneStorages[i];
                    var ironStorage = ironStorages[i];
                    // Wood, stone and iron share one capacity, so fullness is judged on their sum,
                    // held as a float.
                    float storage = woodStorage.stored + stoneStorage.stored + ironStorage.stored;
                    if (storageBase.value.Value.woodStoneIronCapacity <= storage)
                    {
                        AddIndicator(index, storageEntity, changeBufferParallelCommands);
                    }
                    else
                    {
                        if (storageBase.value.Value.woodStoneIronCapacity > storage)
                        {
                            RemoveIndicator(index, storageEntity, changeBufferParallelCommands);
                        }
                    }

                    // Per-type counts of view entities already on this storage. After the loop
                    // they are compared with the stored amounts to find how many are missing.
                    var wCount = 0;
                    var sCount = 0;
                    var icCount = 0;
                    if (hasStack)
                    {
                        var resourceStack = stacks[i];

                        // Number of cells in the footprint. Each cell holds one pile of a single
                        // resource type.
                        var visibleResourcesAmount = resourceStack.size.x * resourceStack.size.y;
                        // Pile sizes are based on capacity, or on the stored total if it exceeds
                        // capacity. This keeps the amount per cell fixed as the storage fills.
                        var biggerAmount = storageBase.value.Value.woodStoneIronCapacity >= storage
                            ? storageBase.value.Value.woodStoneIronCapacity
                            : storage;
                        // Example: a 2 × 3 footprint has 6 cells. With capacity 60, wood 20, stone
                        // 10 and iron 0 this gives 10 per cell, so wr = 2, sr = 1 and ir = 0.
                        var resourceCountPerViewObject = math.ceil(biggerAmount / visibleResourcesAmount);
                        var wr = math.ceil(woodStorage.stored / resourceCountPerViewObject);
                        var sr = math.ceil(stoneStorage.stored / resourceCountPerViewObject);
                        var ir = math.ceil(ironStorage.stored / resourceCountPerViewObject);

                        // Trims the cell counts one per pass, wood first, then stone, then iron,
                        // each no lower than 1, until the three fit in the footprint. Example: 4
                        // cells with wr 3, sr 2, ir 1 becomes wr 2, then sr 1, for a total of 4,
                        // and the loop ends.
                        while (wr + sr + ir > visibleResourcesAmount)
                        {
                            if (wr > 1)
                                wr = wr - 1;

                            if (wr + sr + ir > visibleResourcesAmount)
                            {
                                if (sr > 1)
                                    sr = sr - 1;

                                if (wr + sr + ir > visibleResourcesAmount && ir > 1)
                                    ir = ir - 1;
                            }
                        }
                        // Actual items per cell for each type once the cell counts are final. For
                        // example, 20 wood over wr = 2 cells gives 10 items per cell, and this
                        // becomes countInStack for ProcessResource.
                        var withResourcesCountPerViewObject = (int) math.ceil(woodStorage.stored / (float) wr);
                        var sResourcesCountPerViewObject = (int) math.ceil(stoneStorage.stored / (float) sr);
                        var icResourcesCountPerViewObject = (int) math.ceil(ironStorage.stored / (float) ir);

                        var wIndex = 0;
                        var wColumn = 0;
                        var wRow = 0;
                        var wLevel = 0;
                        var wStackIndex = 0;
                        var wStackItemIndex = 0;

                        var sIndex = 0;
                        var sColumn = 0;
                        var sRow = 0;
                        var sLevel = 0;
                        // Types take consecutive cells: wood from cell 0, stone from cell wr, iron
                        // from cell wr + sr.
                        var sStackIndex = (int)wr;
                        var sStackItemIndex = 0;

                        var ironIndex = 0;
                        var ironColumn = 0;
                        var ironRow = 0;
                        var ironLevel = 0;
                        var ironStackIndex = (int)(wr + sr);
                        var ironStackItemIndex = 0;

                        // Walks every view entity mapped to this storage. Each one is placed
                        // according to its resource type, and that type's counters advance through
                        // its cells.
                        var resources = resourcesMap.GetValuesForKey(storageEntity);
                        while (resources.MoveNext())
                        {
                            if (woodResource.HasComponent(resources.Current))
                            {
                                wCount++;
                                // Slot geometry for each type: c0 is the first slot's offset and
                                // c1 is the step per column (x), level (y) and row (z). For all
                                // three types c0 is half of c1, which puts each item at the centre
                                // of its slot.
                                ProcessResource(resources.Current, destroyBufferStorage, index, withResourcesCountPerViewObject, cellSize,
                                    resourceStack.offset, woodStorage.stored, WoodColumnsCount, WoodRowsCount, resourceStack.orientation, resourceStack.size,
                                    new float3x2(new float3(0.5f, 0.17f, 1.25f), new float3(1f, 0.34f, 2.5f)), ref wIndex, ref wStackItemIndex, ref wColumn, ref wRow,
                                    ref wLevel, ref wStackIndex, ref translationData, ref rotationData);
                            }
                            else if (stoneResource.HasComponent(resources.Current))
                            {
                                sCount++;
                                ProcessResource(resources.Current, destroyBufferStorage, index, sResourcesCountPerViewObject, cellSize,
                                    resourceStack.offset, stoneStorage.stored, StoneColumnsCount, StoneRowsCount, resourceStack.orientation, resourceStack.size,
                                    new float3x2(new float3(0.62f, 0.33f, 1.25f), new float3(1.24f, 0.66f, 2.5f)), ref sIndex, ref sStackItemIndex, ref sColumn, ref sRow,
                                    ref sLevel, ref sStackIndex, ref translationData, ref rotationData);
                            }
                            else if (ironResource.HasComponent(resources.Current))
                            {
                                icCount++;
                                ProcessResource(resources.Current, destroyBufferStorage, index, icResourcesCountPerViewObject, cellSize,
                                    resourceStack.offset, ironStorage.stored, IronColumnsCount, IronRowsCount, resourceStack.orientation, resourceStack.size,
                                    new float3x2(new float3(0.62f, 0.31f, 0.83f), new float3(1.24f, 0.62f, 1.66f)), ref ironIndex, ref ironStackItemIndex, ref ironColumn, ref ironRow,
                                    ref ironLevel, ref ironStackIndex, ref translationData, ref rotationData);
                            }
                        }

                        // Missing view entities are spawned for the difference; the extra ones
                        // were already queued for destruction inside ProcessResource. Example:
                        // wood stored 12 with 9 mapped spawns 3.
                        if (wCount < woodStorage.stored)
                            SpawnResources(woodPrefab, index, woodStorage.stored - wCount, bufferStorage, storageEntity);

                        if (sCount < stoneStorage.stored)
                            SpawnResources(stonePrefab, index, stoneStorage.stored - sCount, bufferStorage, storageEntity);

                        if (icCount < ironStorage.stored)
                            SpawnResources(ironPrefab, index, ironStorage.stored - icCount, bufferStorage, storageEntity);
                    }
                }
            }

            /// <summary>
            /// Adds StorageFull only when the storage has no IndicatorReference, or its indicator
            /// has no StorageFull view yet. entityInQueryIndex is not used.
            /// </summary>
            private void AddIndicator(int entityInQueryIndex, Entity storageEntity,
              CommandBufferParallelCommands changeBufferParallelCommands)
            {
                if (!(indicatorData.HasComponent(storageEntity) &&
                      IndicatorsUtility.HasIndicatorBuilding(IndicatorType.StorageFull, indicatorData[storageEntity],
                        linkedEntityGroup, indicatorViewTypeData)))
                    IndicatorsUtility.AddIndicator(changeBufferParallelCommands, IndicatorType.StorageFull, storageEntity);
            }

            /// <summary>
            /// Removes StorageFull only when the storage's indicator currently has a StorageFull
            /// view.
            /// </summary>
            private void RemoveIndicator(int entityInQueryIndex, Entity storageEntity,
              CommandBufferParallelCommands changeBufferParallelCommands)
            {
                if (indicatorData.HasComponent(storageEntity) && IndicatorsUtility.HasIndicatorBuilding(IndicatorType.StorageFull, indicatorData[storageEntity],
                    linkedEntityGroup, indicatorViewTypeData))
                    IndicatorsUtility.RemoveIndicator(changeBufferParallelCommands, IndicatorType.StorageFull, storageEntity);
            }
        }

        /// <summary>
        /// Same flow as StorageProcessor for BonesStorage, switching BonesStorageFull. It places
        /// bones on a heap pattern from BonesHeapIterator instead of a grid of piles.
        /// </summary>
        [BurstCompile]
        internal struct BonesStorageProcessor : IJobEntityBatchWithIndex
        {
            [ReadOnly] public Entity bonesPrefab;
            [ReadOnly] public uint lastSystemVersion;
            [ReadOnly] public ComponentTypeHandle<StorageBase> storageBaseHandle;
            [ReadOnly] public ComponentTypeHandle<BonesHeap> bonesHeapHandle;
            [ReadOnly] public ComponentTypeHandle<BonesStorage> bonesStorageHandle;
            [ReadOnly] public EntityTypeHandle entityHandle;
            [ReadOnly] public NativeParallelMultiHashMap<Entity, Entity> resourcesMap;
            [ReadOnly] public ComponentDataFromEntity<IndicatorReference> indicatorData;
            [ReadOnly] public ComponentDataFromEntity<IndicatorViewType> indicatorViewTypeData;
            [ReadOnly] public ComponentDataFromEntity<Bone> boneResource;
            [ReadOnly] public BufferFromEntity<LinkedEntityGroup> linkedEntityGroup;
            [NativeDisableParallelForRestriction] public ComponentDataFromEntity<Translation> translationData;
            [NativeDisableParallelForRestriction] public ComponentDataFromEntity<Rotation> rotationData;

            public EntityCommandBuffer.ParallelWriter bufferStorage;
            public EntityCommandBuffer.ParallelWriter destroyBufferStorage;
            public ThreadRandom random;

            public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
            {
                // The chunk is skipped unless some BonesStorage in it was written since
                // lastSystemVersion.
                if (!chunk.DidChange(bonesStorageHandle, lastSystemVersion)) return;
                var entities = chunk.GetNativeArray(entityHandle);
                var storageBases = chunk.GetNativeArray(storageBaseHandle);
                var bonesStorages = chunk.GetNativeArray(bonesStorageHandle);
                var hasBonesHeap = chunk.Has(bonesHeapHandle);
                var bonesHeaps = hasBonesHeap ? chunk.GetNativeArray(bonesHeapHandle) : default;
                var changeBufferParallelCommands = new CommandBufferParallelCommands(bufferStorage, chunkIndex);
                for (var i = 0; i < storageBases.Length; i++)
                {
                    var index = firstEntityIndex + i;
                    var storageEntity = entities[i];
                    var storageBase = storageBases[i];
                    var bonesStorage = bonesStorages[i];
                    var stored = bonesStorage.stored;
                    // The storage counts as full when stored is at or above bonesCapacity.
                    if (storageBase.value.Value.bonesCapacity <= stored)
                    {
                        AddIndicator(index, storageEntity, changeBufferParallelCommands);
                    }
                    else
                    {
                        if (storageBase.value.Value.bonesCapacity > stored)
                        {
                            RemoveIndicator(index, storageEntity, changeBufferParallelCommands);
                        }
                    }

                    // Storages without BonesHeap get only the indicator update.
                    if (hasBonesHeap)
                    {
                        var bcCount = 0;
                        // The same random state reference is used for all bone rotations of this
                        // storage.
                        ref var rnd = ref random.GetRandomRef();
                        var bonesHeap = bonesHeaps[i];
                        // A fresh iterator is made for each storage, so positions start from the
                        // beginning of the heap pattern on every relayout, while rotations are
                        // drawn again.
                        var bonesHeapIterator = new BonesHeapIterator(bonesHeap.Blob.Value);
                        // Counts every entity mapped under this storage. The first 'stored' of
                        // them get heap positions and the rest are queued for destruction.
                        var resources = resourcesMap.GetValuesForKey(storageEntity);
                        while (resources.MoveNext())
                        {
                            bcCount++;
                            if (bcCount > bonesStorage.stored)
                            {
                                destroyBufferStorage.DestroyEntity(index, resources.Current);
                            }
                            else
                            {
                                // When the heap pattern runs out of slots an error is logged. The
                                // entity is still written with the default position and rotation
                                // that Next returns in that case.
                                if (!bonesHeapIterator.Next(ref rnd, out var position, out var rotation))
                                {
                                    UnityEngine.Debug.LogError($"Out of heap size. Storage entity({storageEntity.Index}:{storageEntity.Version}.");
                                }

                                translationData[resources.Current] = new Translation {Value = position};
                                rotationData[resources.Current] = new Rotation {Value = rotation};
                            }
                        }

                        // Spawns only the shortfall. Example: 8 stored with 5 mapped spawns 3.
                        if (bcCount < bonesStorage.stored)
                            SpawnResources(bonesPrefab, index, bonesStorage.stored - bcCount, bufferStorage, storageEntity);
                    }
                }
            }

            private void AddIndicator(int entityInQueryIndex, Entity storageEntity,
              CommandBufferParallelCommands changeBufferParallelCommands)
            {
                if (!(indicatorData.HasComponent(storageEntity) &&
                      IndicatorsUtility.HasIndicatorBuilding(IndicatorType.BonesStorageFull, indicatorData[storageEntity],
                        linkedEntityGroup, indicatorViewTypeData)))
                    IndicatorsUtility.AddIndicator(changeBufferParallelCommands, IndicatorType.BonesStorageFull, storageEntity);
            }

            private void RemoveIndicator(int entityInQueryIndex, Entity storageEntity, CommandBufferParallelCommands changeBufferParallelCommands)
            {
                if (indicatorData.HasComponent(storageEntity) && IndicatorsUtility.HasIndicatorBuilding(IndicatorType.BonesStorageFull, indicatorData[storageEntity],
                    linkedEntityGroup, indicatorViewTypeData))
                    IndicatorsUtility.RemoveIndicator(changeBufferParallelCommands, IndicatorType.BonesStorageFull, storageEntity);
            }
        }

        /// <summary>
        /// Queues count clones of the prefab as children of parent, then queues one refresh
        /// trigger. All commands go through the given buffer, so nothing exists until playback.
        /// </summary>
        private static void SpawnResources(Entity prefab, int entityInQueryIndex, int count, EntityCommandBuffer.ParallelWriter buffer,
          Entity parent, bool forceReorder = true)
        {
            for (var i = 0; i < count; i++)
            {
                var clone = buffer.Instantiate(entityInQueryIndex, prefab);
                // OnStorage and Parent make each clone match _resourcesOnStorage. After playback
                // the clone raises the entity count, which forces a map rebuild on the next
                // update.
                buffer.AddComponent<OnStorage>(entityInQueryIndex, clone);
                buffer.AddComponent(entityInQueryIndex, clone, new LocalToParent());
                buffer.AddComponent(entityInQueryIndex, clone, new Parent {Value = parent});
                // Appending the clone to the parent's LinkedEntityGroup makes operations on the
                // parent's group, such as destroying or instantiating the storage, include the
                // clone.
                buffer.AppendToBuffer(entityInQueryIndex, parent, new LinkedEntityGroup {Value = clone});
            }

            // Every caller here keeps the default, so each spawn batch queues one
            // ResourceStackRefreshTrigger for the storage. When the trigger is used up, the
            // storage chunk is marked changed and the new clones get laid out.
            if (!forceReorder) return;
            var reorderEntity = buffer.CreateEntity(entityInQueryIndex);
            buffer.AddComponent(entityInQueryIndex, reorderEntity, new ResourceStackRefreshTrigger {target = parent});
        }

        /// <summary>
        /// Places one view entity in the next slot of its type's pile sequence and advances the
        /// counters passed by ref. Inside a cell, slots fill column by column, then row by row,
        /// then level by level. After countInStack items, placement moves on to the next cell.
        /// </summary>
        private static void ProcessResource(Entity resourceEntity,
          EntityCommandBuffer.ParallelWriter destroyBuffer, int entityInQueryIndex, int countInStack, int cellSize,
          float3 offset, int stored, int columnsInStack, int rowsInStack, OrientationType orientation,
          int2 size, float3x2 offsetsForResource, ref int index, ref int currentStackItemIndex, ref int column,
          ref int row, ref int level, ref int stackIndex, ref ComponentDataFromEntity<Translation> translationData,
          ref ComponentDataFromEntity<Rotation> rotationData)
        {
            // Items past the stored amount are queued for destruction, but they still take a slot
            // and advance the counters in this pass.
            if (index >= stored)
                destroyBuffer.DestroyEntity(entityInQueryIndex, resourceEntity);

            // Wrapping happens before placement, so the counters always point at the slot to use.
            // Example with wood (5 columns, 2 rows): item 5 wraps to column 0, row 1; item 10
            // wraps to row 0, level 1.
            if (column == columnsInStack)
            {
                column = 0;
                row++;
            }

            if (row == rowsInStack)
            {
                row = 0;
                level++;
            }

            // After countInStack items the cell is full, so the counters reset and stackIndex
            // moves to the next cell. Example: with 10 per cell, item 10 of this type starts cell
            // stackIndex + 1.
            if (currentStackItemIndex == countInStack)
            {
                currentStackItemIndex = 0;
                row = 0;
                column = 0;
                level = 0;
                stackIndex++;
            }

            var pos = offset;
            // Cells are laid out row by row across the footprint, size.x cells per line, each
            // cellSize apart. Example: size.x 2 and stackIndex 3 give x + 1·cellSize and z +
            // 1·cellSize.
            pos.x += stackIndex % size.x * cellSize;
            pos.z += (float) math.floor(stackIndex / (float) size.x) * cellSize;
            // For Top and Bottom orientation, columns run along x and rows along z. Otherwise the
            // two swap: rows go on x using the z step, and columns go on z using the x step.
            // Example (Top, wood, column 2, row 1, level 0): x + 2.5, z + 3.75, y + 0.17.
            var xChunk1 = orientation == OrientationType.Top || orientation == OrientationType.Bottom
                ? offsetsForResource.c0.x + column * offsetsForResource.c1.x
                : offsetsForResource.c0.z + row * offsetsForResource.c1.z;
            var zChunk1 = orientation == OrientationType.Top || orientation == OrientationType.Bottom
                ? offsetsForResource.c0.z + row * offsetsForResource.c1.z
                : offsetsForResource.c0.x + column * offsetsForResource.c1.x;
            pos.x += xChunk1;
            pos.y += offsetsForResource.c0.y + level * offsetsForResource.c1.y;
            pos.z += zChunk1;
            translationData[resourceEntity] =
                new Translation {Value = pos};
            // Only Top and Bottom orientations turn the item 90° around Y; for other orientations
            // the existing rotation is kept.
            if (orientation == OrientationType.Top || orientation == OrientationType.Bottom)
                rotationData[resourceEntity] =
                    new Rotation {Value = quaternion.Euler(0, math.radians(90), 0)};

            // The counters advance after placement, ready for the next item of the same type.
            column++;
            index++;
            currentStackItemIndex++;
        }

        /// <summary>
        /// Produces bone positions one after another on a paraboloid heap. It fills height levels
        /// from the ground up, rings on each level from the inside out, and angle slots around each
        /// ring. Call Next repeatedly; it returns false once every level has been used.
        /// </summary>
        public struct BonesHeapIterator
        {
            private readonly BonesHeapData _bonesHeapData;
            private readonly float _parabolaFactor;
            private readonly float _heightStep;
            private readonly int _heightCount;
            private readonly int _eulerCount;
            private float _currentHeight;
            private float _currentRadius;
            private float _currentRadiusStep;
            private int _skipOffsetFactor;
            private int _circleCount;
            private int _heightIndex;
            private int _circleIndex;
            private int _eulerIndex;

            public BonesHeapIterator(BonesHeapData bonesHeapData)
            {
                _bonesHeapData = bonesHeapData;
                // With height = maxHeight − factor·r², the surface reaches maxHeight at the centre
                // and 0 at heapMaxRadius. Example: maxHeight 2 and heapMaxRadius 2 give a factor
                // of 0.5.
                _parabolaFactor = _bonesHeapData.maxHeight / math.pow(_bonesHeapData.heapMaxRadius, 2);
                // The level count rounds up so that no step exceeds heightMaxStep, and the actual
                // step then divides maxHeight evenly. Example: maxHeight 2 and heightMaxStep 0.6
                // give 4 levels with a step of 0.5.
                _heightCount = (int) math.ceil(_bonesHeapData.maxHeight / _bonesHeapData.heightMaxStep);
                // Angle slots per ring; a circleEulerStep of 30 gives 12.
                _eulerCount = (int) math.ceil(360f / _bonesHeapData.circleEulerStep);
                _heightStep = _bonesHeapData.maxHeight / _heightCount;
                _currentHeight = _bonesHeapData.heightOffset;
                // −1 marks the iterator as not yet started; the first call to Increment sets the
                // real indices.
                _currentRadius = -1;
                _currentRadiusStep = -1;
                _skipOffsetFactor = -1;
                _circleCount = -1;
                _heightIndex = -1;
                _circleIndex = -1;
                _eulerIndex = -1;
            }

            public bool Next(ref Random rnd, out float3 position, out quaternion rotation)
            {
                // Advances the indices first; the flags say whether the level radius or the ring
                // radius must be recomputed before the position is built.
                if (!Increment(out var updateHeight, out var updateCircle))
                {
                    position = default;
                    rotation = default;
                    return false;
                }

                if (updateHeight)
                {
                    // Level height is measured from 0; heightOffset is added only when the
                    // position is built.
                    _currentHeight = _heightStep * _heightIndex;
                    // Find x from y function parabola.
                    var radius = math.sqrt((_bonesHeapData.maxHeight - _currentHeight) / _parabolaFactor);
                    // The ring count rounds up so rings are at most radiusMaxStep apart. Example:
                    // factor 0.5 at height 0 gives radius 2; with radiusMaxStep 0.5 that is 4
                    // rings, used at radii 0.5, 1 and 1.5, because ring 0 is skipped and ring 4
                    // starts the next level.
                    _circleCount = (int) math.ceil(radius / _bonesHeapData.radiusMaxStep);
                    _currentRadiusStep = radius / _circleCount;
                }

                if (updateHeight || updateCircle)
                {
                    // Small rings use fewer angle slots, because the angle index advances by
                    // floor(skipOffsetFactor / radius), with a minimum of 1. Example:
                    // skipOffsetFactor 2 at radius 0.5 uses every 4th slot; at radius 3 it uses
                    // every slot.
                    _currentRadius = _currentRadiusStep * _circleIndex;

                    // Big radius means smaller circumference.
                    _skipOffsetFactor = (int) math.max(1, math.floor(_bonesHeapData.skipOffsetFactor / _currentRadius));
                }

                var angle = _eulerIndex * _bonesHeapData.circleEulerStep;
                var rot = quaternion.Euler(new float3(0, math.radians(angle), 0));
                // math.forward of a yaw rotation points along (sin a, 0, cos a), so the bone sits
                // on the ring at that angle, raised by heightOffset.
                position = new float3(0, _currentHeight + _bonesHeapData.heightOffset, 0) + math.forward(rot) * _currentRadius;
                // A random yaw of 0–359° is combined with random tilts of 0–24° about x and z;
                // NextInt excludes its upper bound.
                rotation = math.mul(quaternion.EulerXYZ(0, math.radians(rnd.NextInt(0, 360)), 0),
                    quaternion.EulerXYZ(math.radians(rnd.NextInt(0, 25)), 0, math.radians(rnd.NextInt(0, 25))));
                return true;
            }

            private bool Increment(out bool updateHeight, out bool updateCircle)
            {
                updateHeight = false;
                updateCircle = false;
                // On the first call, starts at angle 0 of ring 1 on level 0 and asks for both the
                // level and ring values to be computed.
                if (_eulerIndex < 0 || _circleIndex < 0 || _heightIndex < 0)
                {
                    _eulerIndex = 0;
                    _circleIndex = 1; // Skip first because radius 0.
                    _heightIndex = 0;
                    updateHeight = true;
                    updateCircle = true;
                    return true;
                }

                // _skipOffsetFactor here still holds the value for the ring just used; a new
                // ring's factor is computed by Next after this returns.
                _eulerIndex += _skipOffsetFactor;
                if (_eulerIndex >= _eulerCount)
                {
                    updateCircle = true;
                    _circleIndex++;
                    _eulerIndex = 0;
                }

                // When the ring index reaches the level's ring count, the iterator moves up a
                // level and back to ring 1. Both flags can be set in the same step.
                if (_circleIndex >= _circleCount)
                {
                    updateHeight = true;
                    _heightIndex++;
                    _circleIndex = 1; // Skip first because radius 0.
                }

                // Returns false once all levels are used, and Next then returns default values.
                return _heightIndex < _heightCount;
            }
        }
    }
}
