/*
 * Removes trees, berry bushes and cleanable decorations that stand on map cells lacking the
 * Walkable flag, or that fall inside TreeCleaner areas, and clears the matching tree and
 * berry-bush flags in the shared global cell map. OnUpdate runs two passes in order. First,
 * CleanJob tests every cleanup entity against the map, its command buffer is played back, and a
 * MinimapUpdateTask entity is queued. Then the entities are put into a spatial map, each cleaner
 * collects the ones it covers into a hash set, and CleanFromCleanerJob destroys them. Both passes
 * finish their jobs on the main thread before playback, and all cleaner entities are destroyed at
 * the end of every update.
 */
using System;
using Attributes;
using Components;
using Components.RawComponents;
using System.Collections.Generic;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Jobs;
using Unity.Collections;
using Unity.Rendering;
using Unity.Transforms;
using Unity.Burst;
using Random = Unity.Mathematics.Random;
using Utility;
using Debug = UnityEngine.Debug;
using Utility.EnumsStorage;
using Utility.InterfacesStorage;
using Utility.NativeContainers;
using RawComponents = Components.RawComponents;
using SharedContainerSingletons = Components.SharedContainerSingletons;


namespace Systems
{
    [DisableAutoCreation]
    public partial class TreeCleanupSystem : SystemBase, IReloadableSystem
    {
        /// <summary>
        /// Cleaner entities are those with TreeCleaner and LocalToWorld. The second ForEach in
        /// OnUpdate defines this query, and the end of OnUpdate uses it to destroy every cleaner at
        /// once.
        /// </summary>
        private EntityQuery _cleanersQuery;
        /// <summary>
        /// Cleanable entities have Translation, any of Tree, BerryBush or CleanableDecoration, and
        /// none of Exploded, OnStorage or DelayedDestroy. The first ForEach in OnUpdate defines
        /// this query, but CleanJob and the sizing of the spatial map and hash set also read it.
        /// </summary>
        private EntityQuery _cleanupQuery;

        #region caches

        /// <summary>
        /// Entities are bucketed by XZ position. OnUpdate clears and refills the map from the
        /// cleanup query on every update.
        /// </summary>
        private SpatialSearchMap _spatialMap;

        #endregion

        /// <summary>
        /// For each cleanup entity, destroys it when the cell under it lacks any Walkable bit, then
        /// clears that cell's tree or berry-bush flags. Decorations are tested over their whole
        /// footprint and never change the flags.
        /// </summary>
        [BurstCompile]
        private struct CleanJob : IJobFor
        {
            public int CellSize;
            /// <summary>
            /// This value is added to both cell coordinates so the world origin lands mid-grid.
            /// With FullMapCellSize 100 it is 50, so world cell (-50,-50) becomes grid cell (0,0).
            /// </summary>
            public int FullMapCellSizeHalf;
            public int FullMapCellSize;
            public int FullMapCellSizeSquared;
            
            /// <summary>
            /// Each parallel index writes to the cell its entity lies on, not to its own slot, so
            /// the per-index write restriction is lifted.
            /// </summary>
            [NativeDisableParallelForRestriction] public NativeArray<GlobalMapCellFlags> fullCellMap;
            [ReadOnly] public NativeArray<Entity> entities;
            /// <summary>
            /// Matched to entities by index, because both arrays are taken from the same query in
            /// OnUpdate.
            /// </summary>
            [ReadOnly] public NativeArray<Translation> positions;

            [ReadOnly] public ComponentDataFromEntity<Tree> treeData;
            [ReadOnly] public ComponentDataFromEntity<Decoration> decorationData;
            [ReadOnly] public ComponentDataFromEntity<LocalToWorld> localToWorldData;

            /// <summary>
            /// Destroys are recorded with the job index as sort key and take effect only at
            /// Playback, after the job has completed.
            /// </summary>
            public EntityCommandBuffer.ParallelWriter ecb;
            
            public void Execute(int index)
            {
                var e = entities[index];
                var cellIndex = GetIndex(positions[index].Value);
                
                // A decoration's width and length are in cells and are scaled by CellSize.
                // Example: width 3, length 2, CellSize 2 gives half extents 3 and 2. The two
                // opposite corners pass through FastMulXZ with the entity's LocalToWorld matrix,
                // and their min and max, pulled in by 0.1, give the box that is sampled.
                if (decorationData.HasComponent(e))
                {
                    var ltw = localToWorldData[e].Value;
                    var dData = decorationData[e];
                    var halfWidth = dData.Value.Value.width / 2f * CellSize;
                    var halfLength = dData.Value.Value.length / 2f * CellSize;

                    var ltf = new float2(-halfWidth, -halfLength);                //left-top   //first corner
                    var rbf = new float2(halfWidth, halfLength);                  //right-bottom  //second corner

                    var lt = UtilityMethods.FastMulXZ(ltw, ltf);
                    var rb = UtilityMethods.FastMulXZ(ltw, rbf);

                    var min = math.min(lt, rb) + 0.1f;
                    var max = math.max(lt, rb) - 0.1f;
                    
                    // The box is sampled once per CellSize step. With an identity matrix the box
                    // runs from (-2.9,-1.9) to (2.9,1.9). Rows fall at -1.9 and 0.1, columns at
                    // -2.9, -0.9 and 1.1, so there are six samples.
                    for (float i = min.y; i < max.y; i+=CellSize)
                    {
                        for (float j = min.x; j < max.x; j+=CellSize)
                        {
                            cellIndex = GetIndex(new float3(j,0,i));
                            // Samples off the map (index -1) are ignored. The first sample on a
                            // cell without every Walkable bit destroys the decoration and ends the
                            // scan.
                            if (cellIndex >= 0 && !UtilityMethods.IsAllBitSet(fullCellMap[cellIndex], GlobalMapCellFlags.Walkable))
                            {
                                ecb.DestroyEntity(index, e);
                                return;
                            }
                        }    
                    }

                    // Decorations return here whether kept or destroyed, so the flag updates below
                    // never apply to them.
                    return;
                }

                // Other entities are judged only by the single cell under their Translation.
                // Entities off the map are kept.
                if (cellIndex >= 0 && !UtilityMethods.IsAllBitSet(fullCellMap[cellIndex], GlobalMapCellFlags.Walkable))
                {
                    
                    ecb.DestroyEntity(index, e);

                    // If any one of the three tree flags is set, all three are cleared, so the
                    // cell no longer carries any tree kind.
                    if (treeData.HasComponent(e))
                    {
                        if (UtilityMethods.IsAllBitSet(fullCellMap[cellIndex], GlobalMapCellFlags.SingleTree) 
                            || UtilityMethods.IsAllBitSet(fullCellMap[cellIndex], GlobalMapCellFlags.HardForest)
                            || UtilityMethods.IsAllBitSet(fullCellMap[cellIndex], GlobalMapCellFlags.LightForest))
                        {
                            var v = fullCellMap[cellIndex];
                            UtilityMethods.UnsetBit(ref v, GlobalMapCellFlags.SingleTree);
                            UtilityMethods.UnsetBit(ref v, GlobalMapCellFlags.HardForest);
                            UtilityMethods.UnsetBit(ref v, GlobalMapCellFlags.LightForest);
                            fullCellMap[cellIndex] = v;
                        }
                    }
                    
                    // Entities that are neither Tree nor Decoration clear only the BerryBush flag.
                    if (!treeData.HasComponent(e) && !decorationData.HasComponent(e) &&  UtilityMethods.IsAllBitSet(fullCellMap[cellIndex], GlobalMapCellFlags.BerryBush))
                    {
                        var v = fullCellMap[cellIndex];
                        UtilityMethods.UnsetBit(ref v, GlobalMapCellFlags.BerryBush);
                        fullCellMap[cellIndex] = v;
                    }
                }
            }
            
            /// <summary>
            /// Example: CellSize 2, FullMapCellSize 100, pos (3,0,-5). floor(1.5)=1 and
            /// floor(-2.5)=-3, plus 50 gives (51,47). The index is 47*100+51=4751.
            /// </summary>
            private int GetIndex(float3 pos)
            {
                var fullMapCellIndex = new int2((int) math.floor(pos.x / CellSize), (int) math.floor(pos.z / CellSize)) + FullMapCellSizeHalf;
                var result = math.mad(fullMapCellIndex.y, FullMapCellSize, fullMapCellIndex.x);
                // Only the flattened index is range-checked against 0 and FullMapCellSizeSquared.
                if (result >= FullMapCellSizeSquared || result < 0)
                {
                    //invalid
                    return -1;
                }
                return result;
            }
        }

        /// <summary>
        /// Applies the same flag rules as CleanJob to the entities collected by cleaners. It runs
        /// over a list whose length is known only once the collecting job has run. Positions are
        /// looked up by entity, because the list order comes from a hash set.
        /// </summary>
        [BurstCompile]
        internal struct CleanFromCleanerJob : IJobParallelForDefer
        {
            public int CellSize;
            public int FullMapCellSizeHalf;
            public int FullMapCellSize;
            public int FullMapCellSizeSquared;
            
            [NativeDisableParallelForRestriction] public NativeArray<GlobalMapCellFlags> fullCellMap;
            [ReadOnly] public NativeArray<Entity> entitiesDeferred;
            [ReadOnly] public ComponentDataFromEntity<Translation> positions;

            [ReadOnly] public ComponentDataFromEntity<Tree> treeData;
            [ReadOnly] public ComponentDataFromEntity<Decoration> decorationData;

            public EntityCommandBuffer.ParallelWriter ecb;
            
            public void Execute(int index)
            {
                var e = entitiesDeferred[index];
                var cellIndex = GetIndex(positions[e].Value);
                
                // The destroy is recorded before the range check, so entities off the map are
                // still removed. Only the flag updates need a valid cell.
                ecb.DestroyEntity(index, e);

                if (cellIndex < 0)
                {
                    return;
                }
                
                // Decorations are only destroyed here, because both flag branches exclude them.
                if (treeData.HasComponent(e))
                {
                    if (UtilityMethods.IsAllBitSet(fullCellMap[cellIndex], GlobalMapCellFlags.SingleTree) 
                        || UtilityMethods.IsAllBitSet(fullCellMap[cellIndex], GlobalMapCellFlags.HardForest)
                        || UtilityMethods.IsAllBitSet(fullCellMap[cellIndex], GlobalMapCellFlags.LightForest))
                    {
                        var v = fullCellMap[cellIndex];
                        UtilityMethods.UnsetBit(ref v, GlobalMapCellFlags.SingleTree);
                        UtilityMethods.UnsetBit(ref v, GlobalMapCellFlags.HardForest);
                        UtilityMethods.UnsetBit(ref v, GlobalMapCellFlags.LightForest);
                        fullCellMap[cellIndex] = v;
                    }
                }

                if (!treeData.HasComponent(e) && !decorationData.HasComponent(e) &&  UtilityMethods.IsAllBitSet(fullCellMap[cellIndex], GlobalMapCellFlags.BerryBush))
                {
                    var v = fullCellMap[cellIndex];
                    UtilityMethods.UnsetBit(ref v, GlobalMapCellFlags.BerryBush);
                    fullCellMap[cellIndex] = v;
                }
            }

            private int GetIndex(float3 pos)
            {
                var fullMapCellIndex = new int2((int) math.floor(pos.x / CellSize), (int) math.floor(pos.z / CellSize)) + FullMapCellSizeHalf;
                var result = math.mad(fullMapCellIndex.y, FullMapCellSize, fullMapCellIndex.x);
                if (result >= FullMapCellSizeSquared || result < 0)
                {
                    //invalid
                    return -1;
                }
                return result;
            }
        }

        [ExcludeFromDocs]
        public void Init()
        {
            // Sets up the spatial map that the second pass clears and fills; OnUpdate relies on
            // this having run.
            _spatialMap.LazyInitialize(this, 10, true, false);
        }
        
        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            // Frees the spatial map; ManualDestroy also reaches this through OnDestroy.
            _spatialMap.SafeDispose();
        }
        
        [ExcludeFromDocs]
        protected override void OnUpdate()
        {
            #region scheduling _cleanupQuery

            // This buffer belongs to the first pass and is played back on the main thread once
            // CleanJob has completed.
            var ecb = new EntityCommandBuffer(Allocator.TempJob);

            var e1 = _cleanupQuery.ToEntityArray(Allocator.TempJob);
            var p1 = _cleanupQuery.ToComponentDataArray<Translation>(Allocator.TempJob);

            // The map's FullCellMap is written by both jobs, and its CellSize and MapFullCellSize
            // fix the grid that GetIndex uses.
            var globalMap = SharedNativeContainersUtility.GetContainer<GlobalMap, SharedContainerSingletons.GlobalMapFriendlySingleton>(this);
            var td = GetComponentDataFromEntity<Tree>(true);
            var dd = GetComponentDataFromEntity<Decoration>(true);
            var ltwd = GetComponentDataFromEntity<LocalToWorld>(true);
            var cellSize = globalMap.CellSize;
            // Waits for other jobs registered on the shared global map before CleanJob writes to
            // FullCellMap.
            SharedNativeContainersUtility.CompleteDependencies<SharedContainerSingletons.GlobalMapFriendlySingleton>(this);

            var cleanJob = new CleanJob
            {
                ecb = ecb.AsParallelWriter(),
                CellSize = cellSize,
                FullMapCellSize = globalMap.MapFullCellSize,
                FullMapCellSizeHalf = globalMap.MapFullCellSize / 2,
                FullMapCellSizeSquared = globalMap.MapFullCellSize * globalMap.MapFullCellSize,
                entities = e1,
                positions = p1,
                fullCellMap = globalMap.FullCellMap,
                treeData = td,
                decorationData = dd,
                localToWorldData = ltwd
            };

            var jobHandle6 = cleanJob.ScheduleParallel(e1.Length, 32, default);
           
            // Must finish before Playback, and before the arrays it reads are disposed below.
            jobHandle6.Complete();
            
            // One MinimapUpdateTask entity is queued on every update, whether or not anything was
            // destroyed.
            ecb.AddComponent<RawComponents.MinimapUpdateTask>(ecb.CreateEntity());
            
            ecb.Playback(EntityManager);
            ecb.Dispose();
            e1.Dispose();
            p1.Dispose();
            #endregion

            #region scheduling _cleanersQuery
            
            // Playback made structural changes, so the lookups taken before it are fetched again.
            td = GetComponentDataFromEntity<Tree>(true);
            dd = GetComponentDataFromEntity<Decoration>(true);
            ltwd = GetComponentDataFromEntity<LocalToWorld>(true);

            var ecb2 = new EntityCommandBuffer(Allocator.TempJob);
            var transformData = GetComponentDataFromEntity<Translation>(true);
            // Copied into a local so the lambdas below capture a local rather than the system's
            // field.
            var map = _spatialMap;
            
            // Copy entities to remove from gathered map
            var entitiesToRemoveList = new NativeList<Entity>(Allocator.TempJob);
            
            // The capacity is the cleanup entity count. The set only receives entities drawn from
            // the spatial map, which holds that query's entities. An entity hit by several
            // cleaners is stored once.
            var cleanMap = new NativeParallelHashSet<Entity>(_cleanupQuery.CalculateEntityCountWithoutFiltering(), Allocator.TempJob);
            var cleanMapParallel = cleanMap.AsParallelWriter();
            // Clearing first drops the previous update's entries before the map is refilled.
            Dependency = map.ClearAndCheckCapacityAsync(_cleanupQuery, Dependency);

            Dependency = Entities
                .WithAll<Translation>()
                .WithAny<Tree, BerryBush, CleanableDecoration>()
                .WithNone<Exploded, OnStorage, DelayedDestroy>()
                .WithStoreEntityQueryInField(ref _cleanupQuery)
                .ForEach((Entity e, in Translation translation) =>
            {
                // Each cleanup entity is keyed by its XZ position.
                map.AddParallel(translation.Value.xz, e);
            }).ScheduleParallel(Dependency);
            
            Dependency =  Entities
                .WithAll<TreeCleaner, LocalToWorld>()
                .WithReadOnly(dd)
                .WithReadOnly(ltwd)
                .WithReadOnly(transformData)
                .WithStoreEntityQueryInField(ref _cleanersQuery)
                .ForEach((Entity e, int entityInQueryIndex, int nativeThreadIndex, in TreeCleaner cleanerData, in LocalToWorld ltw) =>
                {
                    // This radius bounds the search. A circle uses its own radius; a rectangle of
                    // size (4,10) uses max(2,5)=5.
                    var radius = cleanerData.circle ? cleanerData.radius : math.max(cleanerData.size.x / 2f, cleanerData.size.y / 2f);
                    var bounds = new float4();
                    float2 ltf, rbf;
                    // A rectangle's world XZ bounds are packed as (min.x, min.y, max.x, max.y) and
                    // pulled in by 0.05. For circles the bounds stay zero, and col2 below never
                    // reads them.
                    if(!cleanerData.circle)
                    {
                        ltf = -cleanerData.size / 2f;                //left-top   //first corner
                        rbf = cleanerData.size / 2f;                    //right-bottom  //second corner
                        ltf = UtilityMethods.FastMulXZ(ltw.Value, ltf);
                        rbf = UtilityMethods.FastMulXZ(ltw.Value, rbf);
                        var minCorner = math.min(ltf, rbf) + 0.05f;
                        rbf = math.max(ltf, rbf) - 0.05f;
                        ltf = minCorner;
                        bounds = new float4(ltf, rbf);
                    }
                    
                    // Iteration state is kept per nativeThreadIndex, so cleaners handled on
                    // different threads iterate independently.
                    map.BeginIterateParallel(ltw.Position.xz, radius, 0, nativeThreadIndex);

                    while (map.IterateParallel(out var isFromOtherCell, out var overlapping, nativeThreadIndex))
                    {
                        var entity = map.GetCurrentEntityParallel(nativeThreadIndex);
                        // Only entries that are not flagged as from another cell and that hold a
                        // real entity reach the exact tests below.
                        if (isFromOtherCell || entity == default) continue;

                        if (!transformData.HasComponent(entity)) continue;


                        // A decoration gets the same footprint box as in CleanJob. It is then
                        // tested against the cleaner's circle or against the cleaner's rectangle
                        // bounds.
                        if (dd.HasComponent(entity))
                        {
                            var ltwStamp = ltwd[entity].Value;
                            var dData = dd[entity];
                            var halfWidth = dData.Value.Value.width / 2f * cellSize;
                            var halfLength = dData.Value.Value.length / 2f * cellSize;
                                
                            var ltfStamp = new float2(-halfWidth, -halfLength);                //left-top   //first corner
                            var rbfStamp = new float2(halfWidth, halfLength);                  //right-bottom  //second corner
                                
                            var lt = UtilityMethods.FastMulXZ(ltwStamp, ltfStamp);
                            var rb = UtilityMethods.FastMulXZ(ltwStamp, rbfStamp);

                            var min = math.min(lt, rb) + 0.1f;
                            var max = math.max(lt, rb) - 0.1f;
                            
                            //hard check
                            var col1 = cleanerData.circle && UtilityMethods.CircleBoundCollision(ltw.Position.xz, cleanerData.radius, new float4(min, max), out _);
                            var col2 = !cleanerData.circle && UtilityMethods.BoundBoundCollision(new float4(min, max), bounds);

                            if (!col1 && !col2) continue;
                        } 
                        else
                        {
                          if(cleanerData.circle)
                          {
                            // The inverse of the cleaner's matrix takes the entity's position into
                            // the cleaner's local frame. Example: radius 3 and local XZ (2,2) give
                            // a squared length of 8, which is at most 9, so the entity is kept.
                            var tempPos = math.mul(math.inverse(ltw.Value), new float4(transformData[entity].Value, 1)); 
                            if (math.lengthsq(tempPos.xz) > cleanerData.radius * cleanerData.radius) continue;
                         
                          } else
                          {
                            // Local X is compared with size.x/2 and local Z with size.y/2. For
                            // size (4,2), local (1.5,_,-0.8) is inside, while local x 2.5 is
                            // skipped.
                            var tempPos = math.mul(math.inverse(ltw.Value), new float4(transformData[entity].Value, 1)); 
                            var localMin = -cleanerData.size / 2f;
                            var localMax = cleanerData.size / 2f;
                            if (tempPos.x < localMin.x || tempPos.x > localMax.x || tempPos.z < localMin.y || tempPos.z > localMax.y) continue;
                          }
                    
                        }
                        // Return current entity as collision
                        cleanMapParallel.Add(entity);
                        
                    }
                })
                .ScheduleParallel(Dependency);
            
            // Runs on a single thread and turns the set into the list, whose length becomes known
            // only when this job runs.
            Dependency = Job
                .WithCode(() =>
            {
                entitiesToRemoveList.AddRange(cleanMap.ToNativeArray(Allocator.Temp));
            }).Schedule(Dependency);

            // Scheduling on the list reads its length when the job starts, after the copy job
            // above.
            var jobHandle5 = new CleanFromCleanerJob
            {
            ecb = ecb2.AsParallelWriter(),
            CellSize = cellSize,
            FullMapCellSize = globalMap.MapFullCellSize,
            FullMapCellSizeHalf = globalMap.MapFullCellSize / 2,
            FullMapCellSizeSquared = globalMap.MapFullCellSize * globalMap.MapFullCellSize,
            entitiesDeferred = entitiesToRemoveList.AsDeferredJobArray(),
            positions = transformData,
            fullCellMap = globalMap.FullCellMap,
            treeData = td,
            decorationData = dd
            }.Schedule(entitiesToRemoveList, 32, Dependency);

            // Must complete before the cleaner destroys are added and the buffer is played back.
            // The buffer therefore applies all of the pass's destroys in one playback.
            jobHandle5.Complete();
            
            // Every cleaner is destroyed after a single update, so each TreeCleaner acts exactly
            // once.
            ecb2.DestroyEntitiesForEntityQuery(_cleanersQuery);
            
            ecb2.Playback(EntityManager);
            ecb2.Dispose();

            // Freed only after jobHandle5 has completed, since the deferred job reads the list.
            entitiesToRemoveList.Dispose();
            cleanMap.Dispose();
            
            #endregion
        }

        /// <summary>
        /// DisableAutoCreation keeps default world setup from creating this system. The caller
        /// drives its lifecycle through ManualCreate and ManualDestroy.
        /// </summary>
        public void ManualDestroy()
        {
            OnDestroy();
        }

        #region InternalCompilerInterface
        public void ManualCreate()
        {
            OnCreate();
        }
       
        #endregion
    }
}
