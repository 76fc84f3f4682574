/*
 * Keeps groups of adjacent section buildings linked as merge groups on a uniform grid. Each
 * update, a first job collects the grid cells of towers whose places are flagged for merging or
 * are referenced by pending update tasks. A second job flood-fills from each of those cells
 * through four-way neighbouring section buildings and records each group's places with the buffer
 * indices of their left, top, right and bottom neighbours. Each group becomes a new task entity
 * holding a MergePlaceReference buffer, each of its places gets a PlaceMergeReference to that
 * task, and the tasks those places pointed at before are destroyed. Both jobs run on the main
 * thread against one command buffer, which is played back only after both finish.
 */
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.SystemStateComponents;
using Systems.InputSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Utility;
using Utility.NativeContainers;
using Utility.NativeContainers.UniformContainers;
using Utility.Uniform;
using static Utility.UtilityMethods;
using Components;
using Systems.ComponentSystemGroups;

namespace Systems
{
    [UpdateInGroup(typeof(GameplayInitializationSystemsGroup))]
    [UpdateAfter(typeof(PlayerInputSystem))]
    public class SectionMergeSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Matches two kinds of entity: places flagged for merging that have a tower but no merge
        /// yet, and update tasks that carry a buffer of merged places.
        /// </summary>
        private EntityQuery _sectionQuery;
        /// <summary>
        /// Flood-fill frontier of grid cells, keyed by cell index.
        /// </summary>
        private NativeUniqQueue<int2> _uniformQueue;
        /// <summary>
        /// Places of the group being built. A place's position in this list is the index that its
        /// neighbours' links and its PlaceMergeReference refer to.
        /// </summary>
        private NativeList<MergePlaceReference> _tempBuffer;
        /// <summary>
        /// Per-cell marks set on every cell the flood fill inspects, so that later seeds already
        /// covered by a group are skipped.
        /// </summary>
        private NativeIndexedMarker _processedUniformMarker;
        /// <summary>
        /// Cell indices filled by the prepare job and read as flood-fill seeds. Because it is a
        /// set, several towers in one cell produce a single seed.
        /// </summary>
        private NativeParallelHashSet<int> _resolveUniformIndexes;
        /// <summary>
        /// Maps a cell index to its position in _tempBuffer, so neighbour lookups reuse a place
        /// that has already been collected.
        /// </summary>
        private NativeParallelHashMap<int, int> _uniformBufferMap;
        /// <summary>
        /// Previous tasks of re-merged places, collected so each one is destroyed a single time
        /// after all groups are built.
        /// </summary>
        private NativeParallelHashSet<Entity> _obsoleteMerges;

        protected override void OnCreateSimulation()
        {
            _sectionQuery = GetEntityQuery(new[]
            {
                new EntityQueryDesc()
                {
                    All = new[]
                    {
                        ComponentType.ReadOnly<PlaceMergeTag>(),
                        ComponentType.ReadOnly<PlaceTowerReference>(),
                    },
                    None = new[]
                    {
                        ComponentType.ReadOnly<PlaceMergeReference>(),
                    },
                },
                new EntityQueryDesc()
                {
                    All = new[]
                    {
                        ComponentType.ReadOnly<UpdatePlaceMergeTask>(),
                        ComponentType.ReadOnly<MergePlaceReference>(),
                    },
                }
            });
            // The system updates only when the query matches something and both singletons exist.
            RequireForUpdate(_sectionQuery);
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<BuildingCacheSingleton>();
        }

        /// <summary>
        /// The IsCreated guards cover containers that were never allocated because OnStartRunning
        /// did not run.
        /// </summary>
        protected override void OnDestroy()
        {
            if (_uniformQueue.IsCreated)
            {
                _uniformQueue.Dispose();
            }
            
            if (_tempBuffer.IsCreated)
            {
                _tempBuffer.Dispose();
            }

            if (_processedUniformMarker.IsCreated)
            {
                _processedUniformMarker.Dispose();
            }

            if (_resolveUniformIndexes.IsCreated)
            {
                _resolveUniformIndexes.Dispose();
            }

            if (_uniformBufferMap.IsCreated)
            {
                _uniformBufferMap.Dispose();
            }

            if (_obsoleteMerges.IsCreated)
            {
                _obsoleteMerges.Dispose();
            }
        }

        protected override void OnStartRunning()
        {
            // Number of cells in the building cache's grid. Every container below is sized to hold
            // one entry per cell.
            int space = this.GetSingleton<BuildingCacheSingleton>().Container.Space.Length;

            // A container is reallocated only when it is missing or smaller than the grid, so a
            // restart with the same grid reuses the existing allocations.
            if (!_uniformQueue.IsCreated || _uniformQueue.Length < space)
            {
                if (_uniformQueue.IsCreated)
                {
                    _uniformQueue.Dispose();
                }

                _uniformQueue = new NativeUniqQueue<int2>(space, Allocator.Persistent);
            }

            if (!_tempBuffer.IsCreated || _tempBuffer.Capacity < space)
            {
                if (_tempBuffer.IsCreated)
                {
                    _tempBuffer.Dispose();
                }

                _tempBuffer = new NativeList<MergePlaceReference>(space, Allocator.Persistent);
            }

            if (!_processedUniformMarker.IsCreated || _processedUniformMarker.Length < space)
            {
                if (_processedUniformMarker.IsCreated)
                {
                    _processedUniformMarker.Dispose();
                }

                _processedUniformMarker = new NativeIndexedMarker(space, Allocator.Persistent);
            }

            if (!_resolveUniformIndexes.IsCreated || _resolveUniformIndexes.Capacity < space)
            {
                if (_resolveUniformIndexes.IsCreated)
                {
                    _resolveUniformIndexes.Dispose();
                }

                _resolveUniformIndexes = new NativeParallelHashSet<int>(space, Allocator.Persistent);
            }

            if (!_uniformBufferMap.IsCreated || _uniformBufferMap.Capacity < space)
            {
                if (_uniformBufferMap.IsCreated)
                {
                    _uniformBufferMap.Dispose();
                }

                _uniformBufferMap = new NativeParallelHashMap<int, int>(space, Allocator.Persistent);
            }

            if (!_obsoleteMerges.IsCreated || _obsoleteMerges.Capacity < space)
            {
                if (_obsoleteMerges.IsCreated)
                {
                    _obsoleteMerges.Dispose();
                }

                _obsoleteMerges = new NativeParallelHashSet<Entity>(space, Allocator.Persistent);
            }
        }

        protected override void OnUpdateSimulation()
        {
            // The map and the seed set hold data for one update only. Clearing them here keeps
            // seeds from an earlier update out of this one.
            _uniformBufferMap.Clear();
            _resolveUniformIndexes.Clear();

            Dependency.Complete(); //Требуется синхронизация с ребилдом мульти пула.
            // One command buffer collects the changes from both jobs. Because it is played back
            // only at the end, the resolve job still reads each place's old PlaceMergeReference,
            // which is how the previous tasks are found.
            EntityCommandBuffer ecb = new EntityCommandBuffer(Allocator.TempJob);

            // Both jobs run synchronously, so the seed set is complete before the resolve job
            // reads it.
            PrepareSectionMergeJob.Run(this, ecb);
            ResolveSectionMergeJob.Run(this, ecb);

            ecb.Playback(EntityManager);
            ecb.Dispose();
        }

        /// <summary>
        /// Walks both query descriptions and turns each relevant tower into the index of the grid
        /// cell it occupies.
        /// </summary>
        [BurstCompile]
        internal struct PrepareSectionMergeJob : IJobEntityBatch
        {
            [ReadOnly] private UniformSpace _space;

            [ReadOnly] private Utility.TowerPlacesUtility.PlacesRO _towerUtility;

            [ReadOnly] private EntityTypeHandle _entityTypeHandle;

            [ReadOnly] private ComponentDataFromEntity<Unity.Transforms.Translation> _translation;

            [ReadOnly]
            private ComponentDataFromEntity<InConstruction> _inConstruction;

            [ReadOnly]
            private ComponentDataFromEntity<DelayedDestroy> _delayedDestroy;

            [ReadOnly]
            private ComponentDataFromEntity<BuildingCacheState> _buildingCacheState;

            [ReadOnly]
            private ComponentDataFromEntity<PlaceTowerReference> _placeTowerReference;

            [ReadOnly]
            private BufferFromEntity<MergePlaceReference> _mergePlaceReference;

            [ReadOnly]
            private ComponentTypeHandle<PlaceTowerReference> _placeTowerReferenceHandle;

            [ReadOnly]
            private ComponentTypeHandle<UpdatePlaceMergeTask> _updatePlaceMergeTaskHandle;

            [WriteOnly]
            private NativeParallelHashSet<int> _resolveUniformIndexes;

            [WriteOnly]
            private EntityCommandBuffer _ecb;

            public static void Run(SectionMergeSystem system, EntityCommandBuffer ecb)
            {
                BuildingCacheContainer buildingCache = system.GetSingleton<BuildingCacheSingleton>().Container;

                new PrepareSectionMergeJob()
                {
                    _space = buildingCache.Space,

                    _towerUtility = TowerPlacesUtility.PlacesRO.Initialize(system),

                    _entityTypeHandle = system.GetEntityTypeHandle(),

                    _translation = system.GetComponentDataFromEntity<Unity.Transforms.Translation>(true),

                    _inConstruction = system.GetComponentDataFromEntity<InConstruction>(true),

                    _delayedDestroy = system.GetComponentDataFromEntity<DelayedDestroy>(true),

                    _buildingCacheState = system.GetComponentDataFromEntity<BuildingCacheState>(true),

                    _placeTowerReference = system.GetComponentDataFromEntity<PlaceTowerReference>(true),

                    _mergePlaceReference = system.GetBufferFromEntity<MergePlaceReference>(true),
                    
                    _placeTowerReferenceHandle = system.GetComponentTypeHandle<PlaceTowerReference>(true),
                    _updatePlaceMergeTaskHandle = system.GetComponentTypeHandle<UpdatePlaceMergeTask>(true),

                    _resolveUniformIndexes = system._resolveUniformIndexes,

                    _ecb = ecb,
                }.Run(system._sectionQuery);
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                // Chunks with UpdatePlaceMergeTask come from the task description. All other
                // chunks hold flagged places that have a tower.
                if (batchInChunk.Has(_updatePlaceMergeTaskHandle))
                {
                    ProcessTasks(batchInChunk);
                    return;
                }
                ProcessBuildings(batchInChunk);
            }

            private void ProcessTasks(ArchetypeChunk batchInChunk)
            {
                // In task chunks, these entities are the tasks themselves.
                NativeArray<Entity> buildingArray = batchInChunk.GetNativeArray(_entityTypeHandle);
                for (int i = 0; i < buildingArray.Length; i++)
                {
                    Entity task = buildingArray[i];

                    bool hasTower = false;
                    DynamicBuffer<MergePlaceReference> buffer = _mergePlaceReference[task];
                    for (int j = 0; j < buffer.Length; j++)
                    {
                        MergePlaceReference placeReference = buffer[j];
                        // Places that have lost their tower reference are skipped, and their cells
                        // are not seeded here.
                        if (_placeTowerReference.HasComponent(placeReference.Value))
                        {
                            hasTower = true;
                            PlaceTowerReference towerReference = _towerUtility.GetTowerReference(placeReference.Value);
                            ProcessTower(towerReference.Value);
                        }
                    }

                    // If none of the task's places still has a tower, the task has nothing to
                    // re-merge and is destroyed when the buffer plays back.
                    if (!hasTower)
                    {
                        _ecb.DestroyEntity(task);
                    }
                }
            }

            private void ProcessBuildings(ArchetypeChunk batchInChunk)
            {
                NativeArray<PlaceTowerReference> buildingArray = batchInChunk.GetNativeArray(_placeTowerReferenceHandle);
                for (int i = 0; i < buildingArray.Length; i++)
                {
                    ProcessTower(buildingArray[i].Value);
                }
            }

            private void ProcessTower(Entity tower)
            {
                // Towers without a position or a cache state cannot be located in the grid.
                if (!_translation.HasComponent(tower) || !_buildingCacheState.HasComponent(tower))
                {
                    return;
                }

                // Towers still being built or waiting to be destroyed do not seed a merge.
                if (_inConstruction.HasComponent(tower) || _delayedDestroy.HasComponent(tower))
                {
                    return;
                }

                // Only the xz plane of the translation maps to the grid. Towers whose cell falls
                // outside the grid are ignored.
                int2 uniformPosition = _space.WorldToLocal(_translation[tower].Value.xz);
                if (!_space.IsInSpace(uniformPosition))
                {
                    return;
                }

                _resolveUniformIndexes.Add(_space.LocalToIndex(uniformPosition));
            }
        }

        /// <summary>
        /// Flood-fills outward from each seed cell to collect connected section buildings, and
        /// emits one merge task for each connected group.
        /// </summary>
        [BurstCompile]
        private struct ResolveSectionMergeJob : IJob
        {
            [ReadOnly]
            private NativeIndexedList<Entity> _buildingCache;

            [ReadOnly]
            private NativeUniformBoundLayout _boundLayout;

            [ReadOnly]
            private NativeParallelHashSet<int> _resolveUniformIndexes;

            [ReadOnly]
            private ComponentDataFromEntity<DelayedDestroy> _delayedDestroy;

            [ReadOnly]
            private ComponentDataFromEntity<InConstruction> _inConstruction;

            [ReadOnly]
            private ComponentDataFromEntity<SectionBuilding> _sectionBuilding;

            [ReadOnly]
            private ComponentDataFromEntity<TowerPlaceReference> _towerPlaceReference;

            [ReadOnly]
            private ComponentDataFromEntity<PlaceMergeReference> _placeMergeReference;

            private NativeUniqQueue<int2> _uniformQueue;

            private NativeList<MergePlaceReference> _tempBuffer;

            private NativeParallelHashMap<int, int> _uniformBufferMap;

            private NativeIndexedMarker _processedUniformMarker;

            private NativeParallelHashSet<Entity> _obsoleteMerges;

            [WriteOnly]
            private EntityCommandBuffer _ecb;

            public static void Run(SectionMergeSystem system, EntityCommandBuffer ecb)
            {
                BuildingCacheContainer buildingCache = system.GetSingleton<BuildingCacheSingleton>().Container;
                
                ResolveSectionMergeJob job = new ResolveSectionMergeJob()
                {
                    _buildingCache = buildingCache.Cache,
                    _boundLayout = buildingCache.BoundLayout,

                    _resolveUniformIndexes = system._resolveUniformIndexes,
                    _delayedDestroy = system.GetComponentDataFromEntity<DelayedDestroy>(true),
                    _inConstruction = system.GetComponentDataFromEntity<InConstruction>(true),
                    _sectionBuilding = system.GetComponentDataFromEntity<SectionBuilding>(true),
                    _towerPlaceReference = system.GetComponentDataFromEntity<TowerPlaceReference>(true),
                    _placeMergeReference = system.GetComponentDataFromEntity<PlaceMergeReference>(true),

                    _uniformQueue = system._uniformQueue,
                    _tempBuffer = system._tempBuffer,
                    _uniformBufferMap = system._uniformBufferMap,
                    _processedUniformMarker = system._processedUniformMarker,
                    _obsoleteMerges = system._obsoleteMerges,

                    _ecb = ecb,
                };
                // The job reads the shared building cache, so any jobs that use the cache must
                // finish before this synchronous run.
                SharedNativeContainersUtility.CompleteDependencies<BuildingCacheSingleton>(system);
                job.Run();
            }

            public void Execute()
            {
                // With no seeds there are no groups to build and no old tasks to remove.
                if (_resolveUniformIndexes.IsEmpty)
                {
                    return;
                }

                _obsoleteMerges.Clear();
                _uniformBufferMap.Clear();
                _processedUniformMarker.Clear();
                NativeParallelHashSet<int>.Enumerator enumerator = _resolveUniformIndexes.GetEnumerator();
                while(enumerator.MoveNext())
                {
                    int uniformIndex = enumerator.Current;
                    // A seed starts a group only when the exchange reports 0 for its cell. Cells
                    // touched by an earlier group, including empty neighbour cells, are skipped,
                    // so each connected group is built once per update.
                    if (_processedUniformMarker.ExchangeMark(uniformIndex, 1) == 0)
                    {
                        BuildSectionGroup(uniformIndex);
                        // Each group is turned into its own task before the next group reuses
                        // _tempBuffer.
                        ApplySectionsMerge();
                    }
                }
                // Old tasks are removed after all groups are applied, so an old task shared by
                // several new groups is destroyed only once.
                RemoveObsoleteMerges();
                enumerator.Dispose();
            }

            private void BuildSectionGroup(int uniformIndex)
            {
                // A seed cell that holds no building starts no group.
                int2 uniformPosition = _boundLayout.Space.IndexToLocal(uniformIndex);
                if (!_boundLayout.Has(uniformPosition))
                {
                    return;
                }

                _tempBuffer.Clear();
                _uniformQueue.Clear();
                _uniformQueue.Add(uniformIndex, uniformPosition);

                // A cell is expanded only when it holds a usable section, so the fill stops at
                // empty cells and at non-section buildings. Neighbour cells are still queued and
                // are then rejected by GetMerge.
                while (_uniformQueue.Next(out uniformPosition))
                {
                    if (_boundLayout.Space.IsInSpace(uniformPosition) && GetMerge(uniformPosition, out int mergeIndex, out MergePlaceReference merge))
                    {
                        if (_boundLayout.Space.IsInSpace(Left(uniformPosition))) _uniformQueue.Add(GetItem(Left(uniformPosition)));
                        if (_boundLayout.Space.IsInSpace(Top(uniformPosition))) _uniformQueue.Add(GetItem(Top(uniformPosition)));
                        if (_boundLayout.Space.IsInSpace(Right(uniformPosition))) _uniformQueue.Add(GetItem(Right(uniformPosition)));
                        if (_boundLayout.Space.IsInSpace(Bottom(uniformPosition))) _uniformQueue.Add(GetItem(Bottom(uniformPosition)));

                        // Neighbour links are stored as _tempBuffer indices (x for left, y for
                        // top, z for right, w for bottom), and each link is written on both sides.
                        // For example, with a place at index 0 and its right neighbour at index 1,
                        // index 0 gets z = 1 and index 1 gets x = 0.
                        if (GetMerge(Left(uniformPosition), out int i, out MergePlaceReference n))
                        {
                            merge.neighbours.x = i;
                            n.neighbours.z = mergeIndex;
                            // n is a copy, so it must be written back for the reverse link to be
                            // kept.
                            _tempBuffer[i] = n;
                        }

                        if (GetMerge(Top(uniformPosition), out i, out n))
                        {
                            merge.neighbours.y = i;
                            n.neighbours.w = mergeIndex;
                            _tempBuffer[i] = n;
                        }

                        if (GetMerge(Right(uniformPosition), out i, out n))
                        {
                            merge.neighbours.z = i;
                            n.neighbours.x = mergeIndex;
                            _tempBuffer[i] = n;
                        }

                        if (GetMerge(Bottom(uniformPosition), out i, out n))
                        {
                            merge.neighbours.w = i;
                            n.neighbours.y = mergeIndex;
                            _tempBuffer[i] = n;
                        }

                        // merge is a copy that was read before its links were set, so it is stored
                        // last. Storing it earlier would lose the links added in this step.
                        _tempBuffer[mergeIndex] = merge;
                    }
                }
            }

            /// <summary>
            /// Builds a queue entry keyed by the cell's index and carrying its position.
            /// </summary>
            private NativeUniqQueue<int2>.AddItem GetItem(int2 uniformPosition)
            {
                return new NativeUniqQueue<int2>.AddItem(_boundLayout.Space.LocalToIndex(uniformPosition), uniformPosition);
            }

            /// <summary>
            /// Finds or creates the group entry for a cell. Every in-grid cell it inspects is
            /// marked as processed, whether or not it holds a section.
            /// </summary>
            private bool GetMerge(int2 uniformPosition, out int mergeIndex, out MergePlaceReference merge)
            {
                merge = default;
                mergeIndex = -1;
                if (!_boundLayout.Space.IsInSpace(uniformPosition))
                {
                    return false;
                }

                int uniformIndex = _boundLayout.Space.LocalToIndex(uniformPosition);
                _processedUniformMarker.ExchangeMark(uniformIndex, 1);

                // A cell already collected in this update returns its existing entry, so each
                // place appears once in the group.
                if (_uniformBufferMap.ContainsKey(uniformIndex))
                {
                    mergeIndex = _uniformBufferMap[uniformIndex];
                    merge = _tempBuffer[mergeIndex];
                    return true;
                }

                if (!HasProcessedSection(uniformPosition, out Entity towerPlace))
                {
                    return false;
                }

                // Setting neighbours to -1 sets every link to -1, which means no neighbour in that
                // direction.
                merge = new MergePlaceReference()
                {
                    Value = towerPlace,
                    neighbours = -1
                };

                _tempBuffer.Add(merge);
                mergeIndex = _tempBuffer.Length - 1;
                _uniformBufferMap[uniformIndex] = mergeIndex;
                return true;
            }

            /// <summary>
            /// Resolves a cell to the tower place of a section building through the bound layout
            /// and the building cache. The building must be finished, must not be waiting for
            /// destruction, and must be linked to a place.
            /// </summary>
            private bool HasProcessedSection(int2 uniformPosition, out Entity towerPlace)
            {
                towerPlace = Entity.Null;
                if (!_boundLayout.Space.IsInSpace(uniformPosition))
                {
                    return false;
                }

                if (!_boundLayout.Has(uniformPosition))
                {
                    return false;
                }

                // The layout stores an index into the building cache, not the entity itself.
                int index = _boundLayout[uniformPosition];

                Entity building = _buildingCache[index];
                if (!_sectionBuilding.HasComponent(building))
                {
                    return false;
                }

                if (_inConstruction.HasComponent(building))
                {
                    return false;
                }

                if (_delayedDestroy.HasComponent(building))
                {
                    return false;
                }

                if (!_towerPlaceReference.HasComponent(building))
                {
                    return false;
                }

                towerPlace = _towerPlaceReference[building].Value;

                return true;
            }

            private void ApplySectionsMerge()
            {
                // With no collected places, no task entity is created.
                if (_tempBuffer.Length <= 0)
                {
                    return;
                }

                // One task entity is created per group. Its buffer order matches the indices used
                // in the neighbour links.
                Entity task = _ecb.CreateEntity();
                _ecb.AddBuffer<MergePlaceReference>(task);

                for (int i = 0; i < _tempBuffer.Length; i++)
                {
                    MergePlaceReference reference = _tempBuffer[i];

                    // _placeMergeReference shows the state before this update's playback, so this
                    // records the task the place belonged to before.
                    if (_placeMergeReference.HasComponent(reference.Value))
                    {
                        _obsoleteMerges.Add(_placeMergeReference[reference.Value].Value);
                    }

                    // Each place is given its task and its own index in that task's buffer.
                    _ecb.AddComponent(reference.Value, new PlaceMergeReference(task, i));
                    _ecb.AppendToBuffer(task, reference);
                }
            }

            private void RemoveObsoleteMerges()
            {
                if (_obsoleteMerges.IsEmpty)
                {
                    return;
                }

                NativeParallelHashSet<Entity>.Enumerator enumerator = _obsoleteMerges.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    _ecb.DestroyEntity(enumerator.Current);
                }

                enumerator.Dispose();
            }
        }
    }
}
