/*
 * Picks points on the edges of a building's map bounds, using GlobalMap's four per-direction edge
 * points and a region-level path search. An open heap and a closed map are allocated once with the
 * given allocator, cleared before every search and released by Dispose. Each method first takes a
 * random edge point among those that exist, via _rnd passed by ref, so every pick advances the
 * stored random state. A FindRegionsPath call that sets bestIsFound then replaces that random pick
 * with its edge. fastestFindId starts at int.MaxValue in each method and is passed by ref to every
 * search in it, so each call sees the value the previous calls left.
 */
using System;
using Unity.Collections;
using Unity.Mathematics;
using Utility.NativeContainers;
using Random = Unity.Mathematics.Random;

namespace Utility
{
    public struct BuildingEdgeUtility : IDisposable
    {
        private Random _rnd;
        private GlobalMap _globalMap;
        private NativeHeap<AStarTopLevelNode> _openSet;
        private NativeParallelHashMap<int, AStarTopLevelNode> _closedSet;

        /// <summary>
        /// Both search containers start with capacity 10.
        /// </summary>
        public BuildingEdgeUtility(Random rnd, GlobalMap globalMap, Allocator allocator)
        {
            _rnd = rnd;
            _globalMap = globalMap;
            _openSet = new NativeHeap<AStarTopLevelNode>(10, allocator);
            _closedSet = new NativeParallelHashMap<int, AStarTopLevelNode>(10, allocator);
        }

        /// <summary>
        /// Each container is checked separately, so calling this on a default instance or twice
        /// does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_openSet.IsCreated)
            {
                _openSet.Dispose();
            }

            if (_closedSet.IsCreated)
            {
                _closedSet.Dispose();
            }
        }

        /// <summary>
        /// Returns false only when no edge point exists in the target's area. A direct line of free
        /// grid cells to the bounds wins first; otherwise a random edge is the fallback, and a
        /// region search from the target's region to each edge's region may replace it.
        /// </summary>
        public bool GetClosestPoint(float2 targetPoint, Components.BuildingBase buildingBase, out float2 point)
        {
            point = float2.zero;

            var currentBounds = buildingBase.currentMapWorldBounds;
            int startArea = _globalMap.GetAreaIdByPosition(targetPoint);

            var pointsExist = _globalMap.GetBuildingEdgePoints(currentBounds,
                out var pointByNorm,
                out var pointRegionsByNorm,
                out _,
                startArea);

            if (math.any(pointsExist) == false)
            {
                return false;
            }

            // The rect runs from xy - 0.25 to zw + 0.25, e.g. bounds (2,3,6,7) give corners
            // (1.75,2.75) and (6.25,7.25), so the point sits just outside the building.
            float2 pointOnRect = UtilityMethods.ClosestPointOnRect((float2) currentBounds.xy - 0.25f,
                (float2) currentBounds.zw + 0.25f, 
                targetPoint);

            if (_globalMap.GridTraversalFree(targetPoint, pointOnRect))
            {
                point = pointOnRect;

                return true;
            }

            // Set before the searches so a valid point is returned even if no search sets
            // bestIsFound.
            point = pointByNorm.GetRandomByBoolMask(pointsExist, ref _rnd);
            int towerRegionId = _globalMap.GetRegionIdByPosition(targetPoint);

            int fastestFindId = int.MaxValue;


            // Index 0 to 3 addresses the same edge in pointsExist, pointByNorm and
            // pointRegionsByNorm.
            for (int index = 0; index < 4; index++)
            {
                // Cleared at the top of every pass, including passes for missing edges, so no
                // nodes carry over between searches.
                _openSet.Clear();
                _closedSet.Clear();

                if (pointsExist[index])
                {
                    int startRegionId = pointRegionsByNorm[index];
                    UtilityMethods.FindRegionsPath(ref fastestFindId,
                        _globalMap.Regions,
                        _globalMap.Links,
                        _closedSet,
                        _openSet,
                        towerRegionId,
                        startRegionId,
                        out var bestIsFound);

                    if (bestIsFound)
                    {
                        point = pointByNorm[index];
                    }
                }
            }

            return true;
        }
        
        /// <summary>
        /// Snaps the building position to the first free position and filters edges by that
        /// position's area; returns false when no free position or no edge point exists, else a
        /// random existing edge point.
        /// </summary>
        public bool GetRandomOutPoint(float2 buildingPosition, Components.BuildingBase buildingBase, out float2 point)
        {
            point = float2.zero;

            float2 firstPoint;
            if (_globalMap.GetFirstFreePosition(buildingPosition, out firstPoint) == false)
            {
                return false;
            }

            var currentBounds = buildingBase.currentMapWorldBounds;
            int startArea = _globalMap.GetAreaIdByPosition(firstPoint);

            var pointsExist = _globalMap.GetBuildingEdgePoints(currentBounds,
                out var pointByNorm,
                out _,
                out _,
                startArea);

            if (math.any(pointsExist) == false)
            {
                return false;
            }

            point = pointByNorm.GetRandomByBoolMask(pointsExist, ref _rnd);

            return true;
        }
        
        /// <summary>
        /// Returns true whenever both buildings have any edge point, even when no pair shares a
        /// start area; in that case both points are the random picks.
        /// </summary>
        public bool GetBetweenPoints(Components.BuildingBase toBuilding, Components.BuildingBase fromBuilding, out float2 toPoint, out float2 fromPoint)
        {
            toPoint = float2.zero;
            fromPoint = float2.zero;

            var toBuildingBounds = toBuilding.currentMapWorldBounds;
            var fromBuildingBounds = fromBuilding.currentMapWorldBounds;

            // Called without an area, so edge points come back with their own start areas for pair
            // matching below.
            var toPointsExist = _globalMap.GetBuildingEdgePoints(toBuildingBounds,
                out var toPointByNorm,
                out var toPointRegionsByNorm,
                out var toPointStartAreasByNorm);

            if (math.any(toPointsExist) == false)
            {
                return false;
            }

            var fromPointsExist = _globalMap.GetBuildingEdgePoints(fromBuildingBounds,
                out var fromPointByNorm,
                out var fromPointRegionsByNorm,
                out var fromPointStartAreasByNorm);

            if (math.any(fromPointsExist) == false)
            {
                return false;
            }

            toPoint = toPointByNorm.GetRandomByBoolMask(toPointsExist, ref _rnd);
            fromPoint = fromPointByNorm.GetRandomByBoolMask(fromPointsExist, ref _rnd);

            int fastestFindId = int.MaxValue;

            // Tests up to 4 x 4 = 16 edge pairs, searching only those whose edges both exist.
            for (int toIndex = 0; toIndex < 4; toIndex++)
            {
                if (toPointsExist[toIndex] == false)
                {
                    continue;
                }

                for (int fromIndex = 0; fromIndex < 4; fromIndex++)
                {
                    if (fromPointsExist[fromIndex] == false)
                    {
                        continue;
                    }

                    // Pairs whose edges lie in different start areas are never searched.
                    if (toPointStartAreasByNorm[toIndex] != fromPointStartAreasByNorm[fromIndex])
                    {
                        continue;
                    }

                    _openSet.Clear();
                    _closedSet.Clear();

                    var toRegionId = toPointRegionsByNorm[toIndex];
                    var fromRegionId = fromPointRegionsByNorm[fromIndex];

                    UtilityMethods.FindRegionsPath(ref fastestFindId,
                        _globalMap.Regions,
                        _globalMap.Links,
                        _closedSet,
                        _openSet,
                        toRegionId,
                        fromRegionId,
                        out var bestIsFound);

                    if (bestIsFound)
                    {
                        toPoint = toPointByNorm[toIndex];
                        fromPoint = fromPointByNorm[fromIndex];
                    }
                }
            }

            return true;
        }
    }
}
