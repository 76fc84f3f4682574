/*
 * Rebuilds a SpatialSearchMap from a query's entities only when the change filter is ignored, or
 * when the query's unfiltered entity count or any chunk's order has changed since the given system
 * version. Each public extension first schedules CheckChangedChunks through PopulateChangedChunks.
 * On a rebuild that job fills the persistent ChunksToProcess list with every chunk and clears the
 * map; otherwise it leaves the list empty. The extension then schedules a fill job that reads that
 * list. Points come from LocalToWorld and are added in parallel per chunk, while ground bounds
 * from ProjectileObstacleBase or BuildingBase are added on one thread. Every step chains through
 * the returned JobHandle, which callers must depend on before reading the map.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Transforms;
using UnityEngine;

using Hash128 = Unity.Entities.Hash128;
using Systems;
using Components.RawComponents;

namespace Utility {

    public static class SpatialMapExtensions {
        /// <summary>
        /// Runs once on a worker thread to decide whether the map needs a full rebuild. On a
        /// rebuild it queues every chunk and empties the map; otherwise ChunksToProcess stays
        /// empty, so the fill job adds nothing and the old contents remain.
        /// </summary>
        [BurstCompile]
        private struct CheckChangedChunks : IJob {
            public NativeArray<ArchetypeChunk> Chunks;
            public NativeList<ArchetypeChunk> ChunksToProcess;
            /// <summary>
            /// Persists across calls through SpatialMapUtilityData and holds the entity count seen
            /// on the previous call, for comparison.
            /// </summary>
            public NativeReference<int> LastQueryCount;

            public SpatialSearchMap Map;

            /// <summary>
            /// Unfiltered entity count, computed on the main thread when the job is scheduled.
            /// </summary>
            public int QueryCount;
            public uint LastSystemVersion;
            public bool IgnoreChangeFilter;
            public void Execute() {
                ChunksToProcess.Clear();
                bool hasChanges = IgnoreChangeFilter;
                if (!hasChanges) {
                    // Example: 100 entities on the last call and 120 now forces a full refill,
                    // while 100 and 100 moves on to the chunk order check.
                    hasChanges = LastQueryCount.Value != QueryCount;
                }

                // Written on every run, rebuild or not, so the next comparison always uses the
                // latest count.
                LastQueryCount.Value = QueryCount;

                if (!hasChanges) {
                    //if the chunk order has changed or ANY of the chunks have changed versions, this is going to iterate the entire query anyway. Which means we can repopulate the grid from the start
                    //Complexity stays roughly the same as we are always filling the grid.
                    for (int i = 0; i < Chunks.Length; i++) {
                        // Compares each chunk's order version with LastSystemVersion; one changed
                        // chunk is enough, so the scan stops at the first.
                        bool orderChanged = Chunks[i].DidOrderChange(LastSystemVersion);
                        if (orderChanged) {
                            hasChanges = true;
                            break;
                        }
                    }
                }
                // All chunks are queued, not only the changed ones, because the map is cleared
                // below and refilled from scratch.
                if (hasChanges) {
                    //we also need to clear our current data if we have changes
                    ChunksToProcess.AddRange(Chunks);
                }

                // The second test covers a query that has become empty, where nothing is queued
                // but old entries remain. For example, 0 chunks with CurrentDetailCount 5 clears
                // the map, while 0 chunks with 0 details leaves it alone.
                if (ChunksToProcess.Length > 0 || (Chunks.Length == 0 && Map.CurrentDetailCount > 0)) {
                    Map.Clear();
                    // Capacity only ever grows, up to the unfiltered count, so it fits every
                    // entity the query may hold.
                    if (Map.Capacity < QueryCount) {
                        Map.Capacity = QueryCount;
                    }
                }
            }
        }

        public static JobHandle PopulateSpatialMapDeferredPointParallel(this SpatialSearchMap map, SystemBaseSimulation system, JobHandle dependency, uint lastSystemVersion, SpatialMapUtilityData data, bool ignoreChangeFilter = false) {
            dependency = PopulateChangedChunks(map, dependency, lastSystemVersion, data, ignoreChangeFilter);
            // Scheduling on the list through a deferred array makes the job read the list length
            // only after CheckChangedChunks has filled it. An empty list therefore gives zero work
            // items, and each chunk is its own item.
            dependency = new PopulateSpatialMapDeferredPointJob {
                chunksDeferred = data.ChunksToProcess.AsDeferredJobArray(),
                entitiesTypeHandle = system.GetEntityTypeHandle(),
                localToWorldTypeHandle = system.GetComponentTypeHandle<LocalToWorld>(true),
                map = map,
            }.Schedule(data.ChunksToProcess, 1, dependency);
            return dependency;
        }
        public static JobHandle PopulateSpatialMapBounds(this SpatialSearchMap map, SystemBaseSimulation system, JobHandle dependency, uint lastSystemVersion, SpatialMapUtilityData data, bool ignoreChangeFilter = false) {
            dependency = PopulateChangedChunks(map, dependency, lastSystemVersion, data, ignoreChangeFilter);
            dependency = new PopulateSpatialMapBoundJob {
                chunks = data.ChunksToProcess,
                entitiesTypeHandle = system.GetEntityTypeHandle(),
                map = map,
                projectileObstacleBaseTypeHandle = system.GetComponentTypeHandle<ProjectileObstacleBase>(true)
            }.Schedule(dependency);
            return dependency;
        }

        public static JobHandle PopulateSpatialMapBuildings(this SpatialSearchMap map, SystemBaseSimulation system, JobHandle dependency, uint lastSystemVersion, SpatialMapUtilityData data, bool ignoreChangeFilter = false) {
            dependency = PopulateChangedChunks(map, dependency, lastSystemVersion, data, ignoreChangeFilter);
            dependency = new PopulateSpatialMapBuildingBoundJob() {
                chunks = data.ChunksToProcess,
                entitiesTypeHandle = system.GetEntityTypeHandle(),
                buildingBaseTypeHandle = system.GetComponentTypeHandle<Components.BuildingBase>(true),
                map = map,
            }.Schedule(dependency);
            return dependency;
        }
        /// <summary>
        /// Shared first step of every populate call. The returned handle covers the check and the
        /// disposal of the temporary chunk array, which the later fill job never touches.
        /// </summary>
        private static JobHandle PopulateChangedChunks(this SpatialSearchMap map, JobHandle dependency, uint lastSystemVersion, SpatialMapUtilityData data, bool ignoreChangeFilter) {
            // The chunk array is filled asynchronously, and chunkDependency must complete before
            // the array is read, hence the combine below.
            var chunks = data.Query.CreateArchetypeChunkArrayAsync(Allocator.TempJob, out var chunkDependency);

            dependency = JobHandle.CombineDependencies(chunkDependency, dependency);
            dependency = new CheckChangedChunks {
                Chunks = chunks,
                QueryCount = data.Query.CalculateEntityCountWithoutFiltering(),
                Map = map,
                ChunksToProcess = data.ChunksToProcess,
                LastQueryCount = data.LastQueryCount,
                LastSystemVersion = lastSystemVersion,
                IgnoreChangeFilter = ignoreChangeFilter,
            }.Schedule(dependency);
            // Freed only after the check has copied the chunks into ChunksToProcess, because the
            // job reads the array until then.
            dependency = chunks.Dispose(dependency);
            return dependency;
        }
        #region PopulateSpatialMapJobs
        //Use for simple conversion of LocalToWorld to be indexed by the SpatialSearchMap
        //optimized by iterating across chunks and reading big chunks of memory at a time. (instead of reading normal job arrays that read component by component)
        [BurstCompile]
        internal struct PopulateSpatialMapDeferredPointJob : IJobParallelForDefer {
            [ReadOnly] public NativeArray<ArchetypeChunk> chunksDeferred;
            [ReadOnly] public ComponentTypeHandle<LocalToWorld> localToWorldTypeHandle;
            [ReadOnly] public EntityTypeHandle entitiesTypeHandle;
            public SpatialSearchMap map;
            /// <summary>
            /// Both arrays come from the same chunk and line up by index; only the x and z of the
            /// position are kept.
            /// </summary>
            public void Execute(int index) {
                var chunk = chunksDeferred[index];
                var localToWorlds = chunk.GetNativeArray(localToWorldTypeHandle);
                var entities = chunk.GetNativeArray(entitiesTypeHandle);
                for (int i = 0; i < localToWorlds.Length; i++) {
                    map.AddParallel(localToWorlds[i].Position.xz, entities[i]);
                }
            }
        }
        /// <summary>
        /// Single-threaded fill that adds each entity with its ground AABB through the non-parallel
        /// Add.
        /// </summary>
        [BurstCompile]
        private struct PopulateSpatialMapBoundJob : IJob {
            [ReadOnly] public NativeList<ArchetypeChunk> chunks;
            [ReadOnly] public ComponentTypeHandle<ProjectileObstacleBase> projectileObstacleBaseTypeHandle;
            [ReadOnly] public EntityTypeHandle entitiesTypeHandle;
            public SpatialSearchMap map;
            public void Execute() {
                for (int j = 0; j < chunks.Length; j++) {
                    var chunk = chunks[j];
                    var projectileObstacleBases = chunk.GetNativeArray(projectileObstacleBaseTypeHandle);
                    var entities = chunk.GetNativeArray(entitiesTypeHandle);
                    for (int i = 0; i < entities.Length; i++) {
                        map.Add(entities[i], projectileObstacleBases[i].worldSpaceGroundAABB);
                    }
                }
            }
        }
        /// <summary>
        /// Same loop as above, with bounds taken from BuildingBase.currentMapWorldBounds.
        /// </summary>
        [BurstCompile]
        private struct PopulateSpatialMapBuildingBoundJob : IJob {
            [ReadOnly] public NativeList<ArchetypeChunk> chunks;
            [ReadOnly] public ComponentTypeHandle<Components.BuildingBase> buildingBaseTypeHandle;
            [ReadOnly] public EntityTypeHandle entitiesTypeHandle;
            public SpatialSearchMap map;
            public void Execute() {
                for (int j = 0; j < chunks.Length; j++) {
                    var chunk = chunks[j];
                    var buildingBases = chunk.GetNativeArray(buildingBaseTypeHandle);
                    var entities = chunk.GetNativeArray(entitiesTypeHandle);
                    for (int i = 0; i < entities.Length; i++) {
                        map.Add(entities[i], buildingBases[i].currentMapWorldBounds);
                    }
                }
            }
        }
        #endregion
    }
}
