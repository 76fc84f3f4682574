using Unity.Collections;
using Unity.Mathematics;
using Utility.EnumsStorage;

namespace Utility.NativeContainers
{
    /// <summary>
    /// Free positions, straight lines over the grids, building edge points and region paths.
    /// </summary>
    public partial struct GlobalMap
    {
        /// <summary>
        /// Path cost of one step from a region to a linked region, as in the path finding search.
        /// </summary>
        private const int RegionStepCost = 10;

        #region FREE POSITIONS

        /// <summary>
        /// True when units can stand on a real cell and, if areaId is not negative, the cell is in
        /// that area.
        /// </summary>
        private bool IsFreeRealCell(int2 cell, int areaId)
        {
            if (math.any(cell < 0) || math.any(cell >= _playableMapRealSize))
            {
                return false;
            }

            var regionId = _playableRealMap[cell.y * _playableMapRealSize + cell.x];
            return regionId > 0 && (areaId < 0 || GetAreaIdByRegion(regionId) == areaId);
        }

        /// <summary>
        /// Finds the nearest position to the given one where units can stand, in the given area
        /// when areaId is not negative. A position that is already free comes back unchanged;
        /// otherwise the centre of the nearest free real cell is returned, searched in square
        /// rings of one cell (one world unit) out to maxRadius rings, or over the whole map when
        /// maxRadius is 0 or less. Returns false, with the position unchanged, when none is found.
        /// </summary>
        public bool GetFirstFreePosition(float2 position, out float2 freePosition, int areaId = -1, int maxRadius = 0)
        {
            freePosition = position;
            var center = (int2)math.floor(position) + PlayableMapRealSizeHalf;
            if (IsFreeRealCell(center, areaId))
            {
                return true;
            }

            var radiusLimit = maxRadius > 0 ? maxRadius : _playableMapRealSize * 2;
            for (int radius = 1; radius <= radiusLimit; radius++)
            {
                var min = center - radius;
                var max = center + radius;
                if (math.all(min < 0) && math.all(max >= _playableMapRealSize))
                {
                    break;
                }

                var found = false;
                var bestDistance = float.MaxValue;
                for (int i = 0; i <= 2 * radius; i++)
                {
                    // Bottom and top rows, then left and right columns without their corners.
                    FindCloser(new int2(min.x + i, min.y), position, areaId, ref found, ref bestDistance, ref freePosition);
                    FindCloser(new int2(min.x + i, max.y), position, areaId, ref found, ref bestDistance, ref freePosition);
                    if (i > 0 && i < 2 * radius)
                    {
                        FindCloser(new int2(min.x, min.y + i), position, areaId, ref found, ref bestDistance, ref freePosition);
                        FindCloser(new int2(max.x, min.y + i), position, areaId, ref found, ref bestDistance, ref freePosition);
                    }
                }

                if (found)
                {
                    return true;
                }
            }

            return false;
        }

        private void FindCloser(int2 cell, float2 position, int areaId, ref bool found, ref float bestDistance,
            ref float2 bestPosition)
        {
            if (!IsFreeRealCell(cell, areaId))
            {
                return;
            }

            var cellCenter = (float2)(cell - PlayableMapRealSizeHalf) + 0.5f;
            var distance = math.distancesq(cellCenter, position);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                bestPosition = cellCenter;
                found = true;
            }
        }

        #endregion

        #region LINES

        /// <summary>
        /// True when every cell on the straight line from one world position to another lets
        /// units through. The full check walks the real map and needs every cell in a region; the
        /// simplified check walks the coarser full cell map and needs every cell Walkable. With
        /// nodesLimit above 0 a line crossing more cells than that counts as not free.
        /// </summary>
        public bool GridTraversalFree(float2 from, float2 to, bool simplified = false, int nodesLimit = 0)
        {
            var scale = simplified ? 1f / _cellSize : 1f;
            var offset = simplified ? _mapFullCellSize / 2 : PlayableMapRealSizeHalf;
            var start = from * scale + offset;
            var end = to * scale + offset;

            var iterator = new GridTraversalIterator(start, end, math.floor(start), math.floor(end));
            var visited = 0;
            while (iterator.MoveNext())
            {
                if (nodesLimit > 0 && ++visited > nodesLimit)
                {
                    return false;
                }

                var cell = iterator.CurrentFloored();
                if (simplified)
                {
                    if ((GetFullMapCellValueByCellPos(cell) & GlobalMapCellFlags.Walkable) == 0)
                    {
                        return false;
                    }
                }
                else if (!IsFreeRealCell(cell, -1))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True when no full map cell on the straight line from one world position to another
        /// carries any of the given flags.
        /// </summary>
        public bool GridTraversalCellFlag(float2 from, float2 to, GlobalMapCellFlags flags)
        {
            var start = from / _cellSize + _mapFullCellSize / 2;
            var end = to / _cellSize + _mapFullCellSize / 2;

            var iterator = new GridTraversalIterator(start, end, math.floor(start), math.floor(end));
            while (iterator.MoveNext())
            {
                if ((GetFullMapCellValueByCellPos(iterator.CurrentFloored()) & flags) != 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Walks the real cells from one world position to another along a Bresenham line. True
        /// when all of them let units through, with lastFreePosition set to the end. Otherwise
        /// false, with lastFreePosition at the centre of the last free cell before the first
        /// blocked one (or at the start when the start cell is blocked).
        /// </summary>
        public bool BresenhamLineFree(float2 from, float2 to, out float2 lastFreePosition)
        {
            lastFreePosition = from;

            var current = (int2)math.floor(from) + PlayableMapRealSizeHalf;
            var end = (int2)math.floor(to) + PlayableMapRealSizeHalf;
            var delta = math.abs(end - current);
            var step = new int2(current.x < end.x ? 1 : -1, current.y < end.y ? 1 : -1);
            var error = delta.x - delta.y;

            while (true)
            {
                if (!IsFreeRealCell(current, -1))
                {
                    return false;
                }

                if (math.all(current == end))
                {
                    lastFreePosition = to;
                    return true;
                }

                lastFreePosition = (float2)(current - PlayableMapRealSizeHalf) + 0.5f;

                var doubled = 2 * error;
                if (doubled > -delta.y)
                {
                    error -= delta.y;
                    current.x += step.x;
                }

                if (doubled < delta.x)
                {
                    error += delta.x;
                    current.y += step.y;
                }
            }
        }

        #endregion

        #region BUILDING EDGES

        /// <summary>
        /// Edge points of a building for every area.
        /// </summary>
        public bool4 GetBuildingEdgePoints(int4 bounds, out float2x4 points, out int4 regions, out int4 areas)
        {
            return GetBuildingEdgePoints(bounds, out points, out regions, out areas, new int4(-1));
        }

        /// <summary>
        /// Finds on each side of a building, given by its world bounds (min x, min z, max x,
        /// max z), the real cell just outside it that units can stand on, nearest to the middle of
        /// the side. Sides are indexed top, right, bottom, left. A side counts only when its cell
        /// lies in one of the areas in areaFilter; a filter of only negative values accepts every
        /// area. Points are cell centres; regions and areas are -1 on sides without a point.
        /// </summary>
        public bool4 GetBuildingEdgePoints(int4 bounds, out float2x4 points, out int4 regions, out int4 areas,
            int4 areaFilter)
        {
            points = float2x4.zero;
            regions = new int4(-1);
            areas = new int4(-1);
            var result = new bool4(false);

            for (int side = 0; side < 4; side++)
            {
                int2 first;
                int2 along;
                int count;
                switch (side)
                {
                    case 0:
                        first = new int2(bounds.x, bounds.w);
                        along = new int2(1, 0);
                        count = bounds.z - bounds.x;
                        break;
                    case 1:
                        first = new int2(bounds.z, bounds.y);
                        along = new int2(0, 1);
                        count = bounds.w - bounds.y;
                        break;
                    case 2:
                        first = new int2(bounds.x, bounds.y - 1);
                        along = new int2(1, 0);
                        count = bounds.z - bounds.x;
                        break;
                    default:
                        first = new int2(bounds.x - 1, bounds.y);
                        along = new int2(0, 1);
                        count = bounds.w - bounds.y;
                        break;
                }

                // Cells are tried from the middle of the side outwards: middle, +1, -1, +2, ...
                var middle = (count - 1) / 2;
                for (int k = 0; k < 2 * count; k++)
                {
                    var offset = middle + ((k & 1) == 0 ? k / 2 : -(k + 1) / 2);
                    if (offset < 0 || offset >= count)
                    {
                        continue;
                    }

                    var worldCell = first + along * offset;
                    var regionId = GetRegionIdByPosition(worldCell);
                    if (regionId <= 0)
                    {
                        continue;
                    }

                    var areaId = GetAreaIdByRegion(regionId);
                    if (!math.all(areaFilter < 0) && !math.any(areaFilter == areaId))
                    {
                        continue;
                    }

                    points[side] = (float2)worldCell + 0.5f;
                    regions[side] = regionId;
                    areas[side] = areaId;
                    result[side] = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Picks, among the start and end points that share an area, the pair closest to each
        /// other. Returns false when no start point shares an area with an end point.
        /// </summary>
        public static bool GetStartEndPointsForBuildingsEdges(int4 startAreas, int4 endAreas, float2x4 startPoints,
            out float2 startPoint, int4 startRegions, out int startRegion, out int startArea, float2x4 endPoints,
            out float2 endPoint, int4 endRegions, out int endRegion, out int endArea)
        {
            startPoint = float2.zero;
            endPoint = float2.zero;
            startRegion = -1;
            endRegion = -1;
            startArea = -1;
            endArea = -1;

            var found = false;
            var bestDistance = float.MaxValue;
            for (int i = 0; i < 4; i++)
            {
                if (startAreas[i] < 0 || startRegions[i] <= 0)
                {
                    continue;
                }

                for (int j = 0; j < 4; j++)
                {
                    if (endAreas[j] != startAreas[i] || endRegions[j] <= 0)
                    {
                        continue;
                    }

                    var distance = math.distancesq(startPoints[i], endPoints[j]);
                    if (distance >= bestDistance)
                    {
                        continue;
                    }

                    bestDistance = distance;
                    found = true;
                    startPoint = startPoints[i];
                    endPoint = endPoints[j];
                    startRegion = startRegions[i];
                    endRegion = endRegions[j];
                    startArea = startAreas[i];
                    endArea = endAreas[j];
                }
            }

            return found;
        }

        #endregion

        #region REGION PATHS

        /// <summary>
        /// Finds the side of a building (or, with includeCenter, its centre, for a building not
        /// yet blocking the ground) that is cheapest to reach from a position. The cost is 10 per
        /// region crossed plus the straight distance in world units. When it beats minCost,
        /// minCost and toPoint take the new values and found is true.
        /// </summary>
        public void GetClosestRegionPathToBuilding(float2 fromPosition, int4 toBounds, AStarSearchSetUtility searchSet,
            ref int minCost, ref float2 toPoint, out bool found, bool includeCenter)
        {
            found = false;
            var startRegion = GetRegionIdByPosition(fromPosition);
            if (startRegion <= 0)
            {
                return;
            }

            var startArea = GetAreaIdByRegion(startRegion);
            var edges = GetBuildingEdgePoints(toBounds, out var points, out var regions, out _, new int4(startArea));
            for (int i = 0; i < 4; i++)
            {
                if (edges[i])
                {
                    TryImprovePath(searchSet, fromPosition, startRegion, points[i], regions[i], ref minCost, ref toPoint,
                        ref found);
                }
            }

            if (!includeCenter)
            {
                return;
            }

            var center = (float2)(toBounds.xy + toBounds.zw) / 2f;
            var centerRegion = GetRegionIdByPosition(center);
            if (centerRegion > 0 && GetAreaIdByRegion(centerRegion) == startArea)
            {
                TryImprovePath(searchSet, fromPosition, startRegion, center, centerRegion, ref minCost, ref toPoint,
                    ref found);
            }
        }

        /// <summary>
        /// Same search from the edge points of a building: fromPoint is set to the side the
        /// cheapest path leaves from.
        /// </summary>
        public void GetClosestRegionPathToBuilding(int4 fromBounds, int4 toBounds, AStarSearchSetUtility searchSet,
            ref int minCost, ref float2 fromPoint, ref float2 toPoint, out bool found)
        {
            found = false;
            var fromEdges = GetBuildingEdgePoints(fromBounds, out var fromPoints, out var fromRegions, out var fromAreas);
            if (!math.any(fromEdges))
            {
                return;
            }

            var toEdges = GetBuildingEdgePoints(toBounds, out var toPoints, out var toRegions, out var toAreas, fromAreas);
            for (int i = 0; i < 4; i++)
            {
                if (!fromEdges[i])
                {
                    continue;
                }

                for (int j = 0; j < 4; j++)
                {
                    if (!toEdges[j] || toAreas[j] != fromAreas[i])
                    {
                        continue;
                    }

                    var improved = false;
                    TryImprovePath(searchSet, fromPoints[i], fromRegions[i], toPoints[j], toRegions[j], ref minCost,
                        ref toPoint, ref improved);
                    if (improved)
                    {
                        fromPoint = fromPoints[i];
                        found = true;
                    }
                }
            }
        }

        private void TryImprovePath(AStarSearchSetUtility searchSet, float2 from, int fromRegion, float2 to,
            int toRegion, ref int minCost, ref float2 toPoint, ref bool found)
        {
            var regionCost = GetRegionsPathCost(searchSet, fromRegion, toRegion);
            if (regionCost < 0)
            {
                return;
            }

            var cost = regionCost + (int)math.distance(from, to);
            if (cost >= minCost)
            {
                return;
            }

            minCost = cost;
            toPoint = to;
            found = true;
        }

        /// <summary>
        /// Cost of the cheapest chain of linked regions from one region to another, 10 per step,
        /// or -1 when they are not connected. Results are kept in the search set's cache until it
        /// is cleared.
        /// </summary>
        private int GetRegionsPathCost(AStarSearchSetUtility searchSet, int startRegionId, int endRegionId)
        {
            if (startRegionId == endRegionId)
            {
                return 0;
            }

            if (GetAreaIdByRegion(startRegionId) != GetAreaIdByRegion(endRegionId) ||
                !_regions.ContainsKey(startRegionId) || !_regions.ContainsKey(endRegionId))
            {
                return -1;
            }

            var pair = new RegionsPair { startRegionId = startRegionId, endRegionId = endRegionId };
            var cache = searchSet.ProcessedPathCache;
            if (cache.TryGetValue(pair, out var cached))
            {
                return cached;
            }

            var openSet = searchSet.OpenSet;
            var closedSet = searchSet.ClosedSet;
            searchSet.ClearOpenCloseSet();

            var targetCell = _regions[endRegionId].minBounds / RegionSize;
            var cost = -1;
            openSet.PushGrow(new AStarTopLevelNode { regionId = startRegionId, parentRegionId = -1 });
            while (openSet.Length > 0)
            {
                var current = openSet.Pop();
                closedSet.TryAdd(current.regionId, current);
                if (current.regionId == endRegionId)
                {
                    cost = current.gCost;
                    break;
                }

                var region = _regions[current.regionId];
                for (int i = 0; i < region.LinksCount; i++)
                {
                    var link = _links[region.GetLink(i)];
                    var neighbourId = link.regions.x != region.regionId ? link.regions.x : link.regions.y;
                    if (closedSet.ContainsKey(neighbourId))
                    {
                        continue;
                    }

                    var neighbour = new AStarTopLevelNode { regionId = neighbourId, parentRegionId = -1 };
                    var isOpen = openSet.ContainsValue(neighbour, out var heapIndex);
                    if (isOpen)
                    {
                        neighbour = openSet[heapIndex];
                    }

                    var gCost = current.gCost + RegionStepCost;
                    if (isOpen && gCost >= neighbour.gCost)
                    {
                        continue;
                    }

                    var cell = _regions[neighbourId].minBounds / RegionSize;
                    neighbour.gCost = gCost;
                    neighbour.hCost = RegionStepCost * math.csum(math.abs(cell - targetCell));
                    neighbour.parentRegionId = current.regionId;
                    if (isOpen)
                    {
                        neighbour.HeapIndex = heapIndex;
                        openSet.Update(neighbour);
                    }
                    else
                    {
                        openSet.PushGrow(neighbour);
                    }
                }
            }

            cache.TryAdd(pair, cost);
            return cost;
        }

        #endregion
    }
}
