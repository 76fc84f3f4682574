using System.Threading;
using Components;
using Components.RawComponents;
using Components.Structs;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility.EnumsStorage;

namespace Utility.NativeContainers
{
    /// <summary>
    /// Building footprints on the full cell map and navigation obstacles on the real map. Each
    /// real cell counts the obstacles over it, so overlapping obstacles can be removed one by one.
    /// </summary>
    public partial struct GlobalMap
    {
        /// <summary>
        /// Half the gap kept between an obstacle's rectangle and its sides, so an obstacle that
        /// ends exactly on a cell border does not take the next cell.
        /// </summary>
        private const float ObstacleInset = 0.005f;

        #region FOOTPRINTS

        /// <summary>
        /// Clears Walkable and sets extraFlags on the full map cells under a footprint of width by
        /// length cells centred on position and turned by the orientation. The position is
        /// expected on the grid (see StickToCellGrid).
        /// </summary>
        public void AddBlockCellsMap(float3 position, int width, int length, OrientationType orientation,
            GlobalMapCellFlags extraFlags = GlobalMapCellFlags.None)
        {
            var bounds = GetFootprintCells(position, width, length, orientation);
            for (int y = bounds.y; y <= bounds.w; y++)
            {
                for (int x = bounds.x; x <= bounds.z; x++)
                {
                    var index = GetFullMapCellIndexByCellPos(new int2(x, y));
                    if (index < 0)
                    {
                        continue;
                    }

                    _fullCellMap[index] = (_fullCellMap[index] & ~GlobalMapCellFlags.Walkable) | extraFlags;
                }
            }

            UpdateRegionsUnderFootprint(bounds);
        }

        /// <summary>
        /// Gives Walkable back to the full map cells under a footprint, on the calling thread.
        /// Cells carrying any of stayBlockedFlags (for example Water under a dock) stay
        /// unwalkable.
        /// </summary>
        public void RemoveBlockCellsMapWithoutJob(float3 position, int width, int length, OrientationType orientation,
            GlobalMapCellFlags stayBlockedFlags)
        {
            var bounds = GetFootprintCells(position, width, length, orientation);
            for (int y = bounds.y; y <= bounds.w; y++)
            {
                for (int x = bounds.x; x <= bounds.z; x++)
                {
                    var index = GetFullMapCellIndexByCellPos(new int2(x, y));
                    if (index < 0 || (_fullCellMap[index] & stayBlockedFlags) != 0)
                    {
                        continue;
                    }

                    _fullCellMap[index] |= GlobalMapCellFlags.Walkable;
                }
            }

            UpdateRegionsUnderFootprint(bounds);
        }

        /// <summary>
        /// Full map cells (inclusive min and max) under a footprint centred on position.
        /// </summary>
        private int4 GetFootprintCells(float3 position, int width, int length, OrientationType orientation)
        {
            var size = orientation == OrientationType.Left || orientation == OrientationType.Right
                ? new int2(length, width)
                : new int2(width, length);
            var min = (int2)math.round(position.xz / _cellSize - (float2)size / 2f) + _mapFullCellSize / 2;
            return new int4(min, min + size - 1);
        }

        private void UpdateRegionsUnderFootprint(int4 fullCellBounds)
        {
            if (!RegionsBuilt)
            {
                return;
            }

            MarkFullCellsDirty(fullCellBounds);
            RebuildDirtyChunks();
        }

        /// <summary>
        /// Sets mask on every cell of a full cell map that the world rectangle from min to max
        /// overlaps.
        /// </summary>
        public static void SetCellMaskForBound(float2 min, float2 max, int mapFullCellSizeHalf, int mapFullCellSize,
            int cellSize, GlobalMapCellFlags mask, NativeArray<GlobalMapCellFlags> fullCellMap)
        {
            ApplyCellMaskForBound(min, max, mapFullCellSizeHalf, mapFullCellSize, cellSize, mask, fullCellMap, true);
        }

        /// <summary>
        /// Clears mask on every cell of a full cell map that the world rectangle from min to max
        /// overlaps.
        /// </summary>
        public static void UnsetCellMaskForBound(float2 min, float2 max, int mapFullCellSizeHalf, int mapFullCellSize,
            int cellSize, GlobalMapCellFlags mask, NativeArray<GlobalMapCellFlags> fullCellMap)
        {
            ApplyCellMaskForBound(min, max, mapFullCellSizeHalf, mapFullCellSize, cellSize, mask, fullCellMap, false);
        }

        private static void ApplyCellMaskForBound(float2 min, float2 max, int mapFullCellSizeHalf, int mapFullCellSize,
            int cellSize, GlobalMapCellFlags mask, NativeArray<GlobalMapCellFlags> fullCellMap, bool set)
        {
            // A rectangle edge lying on a cell border does not take the cell beyond it.
            var from = math.max((int2)math.floor(min / cellSize + 0.001f) + mapFullCellSizeHalf, 0);
            var to = math.min((int2)math.ceil(max / cellSize - 0.001f) - 1 + mapFullCellSizeHalf, mapFullCellSize - 1);
            for (int y = from.y; y <= to.y; y++)
            {
                for (int x = from.x; x <= to.x; x++)
                {
                    var index = y * mapFullCellSize + x;
                    fullCellMap[index] = set ? fullCellMap[index] | mask : fullCellMap[index] & ~mask;
                }
            }
        }

        #endregion

        #region OBSTACLES

        /// <summary>
        /// Adds the navigation obstacles of one loading batch to the real map, on the calling
        /// thread. Obstacles disabled through InternalDisable and the wing of an opened gate are
        /// left out. The enemy map takes only obstacles without a parent or whose parent is an
        /// enemy or a decoration, the way the obstacle cache splits them during play. Regions are
        /// built afterwards by BuildInitialRegionsLinksAreas.
        /// </summary>
        public void RasterizeObstacleBlockCellsToMapParallel(NativeSlice<NavigationObstacleBase> obstacles,
            NativeSlice<LocalToWorld> matrices, NativeSlice<Entity> entities, ComponentDataFromEntity<Parent> parents,
            ComponentDataFromEntity<GateState> gates, ComponentDataFromEntity<Enemy> enemies,
            ComponentDataFromEntity<Decoration> decorations, ComponentDataFromEntity<GateLeafReference> gateLeafs,
            EntityManager entityManager, bool isEnemyMap)
        {
            var bounds = new NativeList<float4>(obstacles.Length, Allocator.TempJob);
            for (int i = 0; i < obstacles.Length; i++)
            {
                var entity = entities[i];
                if (entityManager.HasComponent<InternalDisable>(entity))
                {
                    continue;
                }

                if (parents.HasComponent(entity))
                {
                    var parent = parents[entity].Value;
                    if (IsOpenedGateWing(entity, parent, gates, gateLeafs))
                    {
                        continue;
                    }

                    if (isEnemyMap && !enemies.HasComponent(parent) && !decorations.HasComponent(parent))
                    {
                        continue;
                    }
                }

                var data = obstacles[i].value.Value;
                bounds.Add(GetObstacleBound(matrices[i].Value, data.width / 2f, data.length / 2f));
            }

            new FillObstaclesMapJobAsync
            {
                bounds = bounds.AsDeferredJobArray(),
                obstacleCounts = _obstacleCounts,
                dirtyChunks = _dirtyChunks,
                playableMapRealSize = _playableMapRealSize,
                playableMapRealSizeHalf = PlayableMapRealSizeHalf,
                chunksPerSide = _chunksPerSide
            }.Schedule(bounds, 32, default).Complete();

            bounds.Dispose();
        }

        private static bool IsOpenedGateWing(Entity entity, Entity parent, ComponentDataFromEntity<GateState> gates,
            ComponentDataFromEntity<GateLeafReference> gateLeafs)
        {
            return gates.HasComponent(parent) && gates[parent].opened && gateLeafs.HasComponent(parent) &&
                   gateLeafs[parent].gateWingNavEntity == entity;
        }

        /// <summary>
        /// World rectangle (min x, min z, max x, max z) covered by an obstacle of the given half
        /// sizes under a transform, slightly inset.
        /// </summary>
        private static float4 GetObstacleBound(float4x4 localToWorld, float halfWidth, float halfLength)
        {
            halfWidth -= ObstacleInset;
            halfLength -= ObstacleInset;

            var a = math.mul(localToWorld, new float4(-halfWidth, 0f, -halfLength, 1f)).xz;
            var b = math.mul(localToWorld, new float4(halfWidth, 0f, -halfLength, 1f)).xz;
            var c = math.mul(localToWorld, new float4(halfWidth, 0f, halfLength, 1f)).xz;
            var d = math.mul(localToWorld, new float4(-halfWidth, 0f, halfLength, 1f)).xz;

            return new float4(math.min(math.min(a, b), math.min(c, d)), math.max(math.max(a, b), math.max(c, d)));
        }

        /// <summary>
        /// Schedules adding obstacles, given as world rectangles (min x, min z, max x, max z), to
        /// the real map, then the rebuild of the regions they touch.
        /// </summary>
        public JobHandle RasterizeObstaclesToMapAsync(NativeList<float4> bounds, JobHandle dependency)
        {
            dependency = new FillObstaclesMapJobAsync
            {
                bounds = bounds.AsDeferredJobArray(),
                obstacleCounts = _obstacleCounts,
                dirtyChunks = _dirtyChunks,
                playableMapRealSize = _playableMapRealSize,
                playableMapRealSizeHalf = PlayableMapRealSizeHalf,
                chunksPerSide = _chunksPerSide
            }.Schedule(bounds, 32, dependency);

            return new RebuildRegionsJob { map = this }.Schedule(dependency);
        }

        /// <summary>
        /// Schedules removing obstacles, given the same way as when they were added, then the
        /// rebuild of the regions they touched.
        /// </summary>
        public JobHandle RemoveObstaclesFromMapAsync(NativeList<float4> bounds, JobHandle dependency)
        {
            dependency = new ClearObstaclesMapJobAsync
            {
                bounds = bounds.AsDeferredJobArray(),
                obstacleCounts = _obstacleCounts,
                dirtyChunks = _dirtyChunks,
                playableMapRealSize = _playableMapRealSize,
                playableMapRealSizeHalf = PlayableMapRealSizeHalf,
                chunksPerSide = _chunksPerSide
            }.Schedule(bounds, 32, dependency);

            return new RebuildRegionsJob { map = this }.Schedule(dependency);
        }

        /// <summary>
        /// Real cells (inclusive) under a world rectangle, clamped to the real map.
        /// </summary>
        private static int4 GetObstacleCells(float4 bound, int playableMapRealSize, int playableMapRealSizeHalf)
        {
            var min = math.max((int2)math.floor(bound.xy) + playableMapRealSizeHalf, 0);
            var max = math.min((int2)math.ceil(bound.zw) - 1 + playableMapRealSizeHalf, playableMapRealSize - 1);
            return new int4(min, max);
        }

        /// <summary>
        /// Adds one to the obstacle count of every real cell under each rectangle and marks their
        /// chunks for rebuilding.
        /// </summary>
        [BurstCompile]
        public struct FillObstaclesMapJobAsync : IJobParallelForDefer
        {
            [ReadOnly] public NativeArray<float4> bounds;
            [NativeDisableParallelForRestriction] public NativeArray<int> obstacleCounts;
            [NativeDisableParallelForRestriction] public NativeArray<bool> dirtyChunks;
            public int playableMapRealSize;
            public int playableMapRealSizeHalf;
            public int chunksPerSide;

            public unsafe void Execute(int index)
            {
                var cells = GetObstacleCells(bounds[index], playableMapRealSize, playableMapRealSizeHalf);
                var counts = (int*)obstacleCounts.GetUnsafePtr();
                for (int y = cells.y; y <= cells.w; y++)
                {
                    for (int x = cells.x; x <= cells.z; x++)
                    {
                        Interlocked.Increment(ref counts[y * playableMapRealSize + x]);
                    }
                }

                MarkRealCellsDirty(cells.xy, cells.zw, dirtyChunks, playableMapRealSize, chunksPerSide);
            }
        }

        /// <summary>
        /// Takes one from the obstacle count of every real cell under each rectangle, never below
        /// zero, and marks their chunks for rebuilding.
        /// </summary>
        [BurstCompile]
        public struct ClearObstaclesMapJobAsync : IJobParallelForDefer
        {
            [ReadOnly] public NativeArray<float4> bounds;
            [NativeDisableParallelForRestriction] public NativeArray<int> obstacleCounts;
            [NativeDisableParallelForRestriction] public NativeArray<bool> dirtyChunks;
            public int playableMapRealSize;
            public int playableMapRealSizeHalf;
            public int chunksPerSide;

            public unsafe void Execute(int index)
            {
                var cells = GetObstacleCells(bounds[index], playableMapRealSize, playableMapRealSizeHalf);
                var counts = (int*)obstacleCounts.GetUnsafePtr();
                for (int y = cells.y; y <= cells.w; y++)
                {
                    for (int x = cells.x; x <= cells.z; x++)
                    {
                        ref var count = ref counts[y * playableMapRealSize + x];
                        int current;
                        do
                        {
                            current = count;
                        } while (current > 0 && Interlocked.CompareExchange(ref count, current - 1, current) != current);
                    }
                }

                MarkRealCellsDirty(cells.xy, cells.zw, dirtyChunks, playableMapRealSize, chunksPerSide);
            }
        }

        /// <summary>
        /// Rebuilds the regions of the chunks the obstacle jobs marked.
        /// </summary>
        [BurstCompile]
        private struct RebuildRegionsJob : IJob
        {
            public GlobalMap map;

            public void Execute()
            {
                map.RebuildDirtyChunks();
            }
        }

        #endregion
    }
}
