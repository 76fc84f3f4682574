using Unity.Collections;
using Unity.Mathematics;
using Utility.EnumsStorage;

namespace Utility.NativeContainers
{
    /// <summary>
    /// Regions, links and areas: built once the whole map is loaded, then rebuilt chunk by chunk
    /// where cells or obstacles change.
    /// </summary>
    public partial struct GlobalMap
    {
        private bool RegionsBuilt => _state[RegionsBuiltSlot] != 0;

        #region LOOKUPS

        /// <summary>
        /// Region id of the real cell that holds a world position, or -1 when the cell is outside
        /// the playable square or not walkable.
        /// </summary>
        public static int GetRegionIdByPosition(float2 position, int playableMapRealSizeHalf, int playableMapRealSize,
            NativeArray<int> playableRealMap)
        {
            var index = GetPlayableMapCellIndexFromWorldPos(position, playableMapRealSizeHalf, playableMapRealSize);
            if (index < 0)
            {
                return -1;
            }

            var regionId = playableRealMap[index];
            return regionId > 0 ? regionId : -1;
        }

        public int GetRegionIdByPosition(float2 position)
        {
            return GetRegionIdByPosition(position, PlayableMapRealSizeHalf, _playableMapRealSize, _playableRealMap);
        }

        /// <summary>
        /// Area id of a region, or -1 for an unknown region.
        /// </summary>
        public int GetAreaIdByRegion(int regionId)
        {
            return _regions.TryGetValue(regionId, out var region) ? region.areaId : -1;
        }

        /// <summary>
        /// Area id at a world position, or -1 where no region is.
        /// </summary>
        public int GetAreaIdByPosition(float2 position)
        {
            var regionId = GetRegionIdByPosition(position);
            return regionId > 0 ? GetAreaIdByRegion(regionId) : -1;
        }

        /// <summary>
        /// Index inside a region's bounds of a real map cell; the cell must lie in the bounds.
        /// </summary>
        public static int GetCellIndexInRegionFromMapPos(int2 realCellPosition, Region region)
        {
            var local = realCellPosition - region.minBounds;
            return local.y * region.RegionWidth + local.x;
        }

        /// <summary>
        /// Index inside a region's bounds of the real cell that holds a world position, or -1 when
        /// the position lies outside the bounds.
        /// </summary>
        public int GetCellIndexInRegionFromWorldPos(float3 position, Region region)
        {
            var cell = (int2)math.floor(position.xz) + PlayableMapRealSizeHalf;
            if (math.any(cell < region.minBounds) || math.any(cell > region.maxBounds))
            {
                return -1;
            }

            return GetCellIndexInRegionFromMapPos(cell, region);
        }

        #endregion

        #region BUILD

        /// <summary>
        /// Builds every region, link and area from the current cells and obstacles. Called once the
        /// map and all obstacles are loaded; later changes rebuild only the chunks they touch.
        /// </summary>
        public void BuildInitialRegionsLinksAreas()
        {
            _state[RegionsBuiltSlot] = 1;
            for (int i = 0; i < _dirtyChunks.Length; i++)
            {
                _dirtyChunks[i] = true;
            }

            RebuildDirtyChunks();
            // The first build is the starting state, not an update.
            _state[HasUpdatesSlot] = 0;
        }

        /// <summary>
        /// Raises HasUpdates, so that every system reading the map refreshes what it derived from
        /// it, as after a change.
        /// </summary>
        public void InitialTriggerUpdates(Unity.Entities.SystemBase system)
        {
            _state[HasUpdatesSlot] = 1;
        }

        /// <summary>
        /// Clears HasUpdates once every system has seen the last change.
        /// </summary>
        public void ResetUpdates(Unity.Entities.SystemBase system)
        {
            _state[HasUpdatesSlot] = 0;
        }

        /// <summary>
        /// Marks the chunks under a rectangle of full map cells (inclusive) as changed.
        /// </summary>
        private void MarkFullCellsDirty(int4 fullCellBounds)
        {
            var offset = _mapFullCellSize / 2 - _playableMapCellSize / 2;
            var min = (fullCellBounds.xy - offset) * _cellSize;
            var max = (fullCellBounds.zw - offset + 1) * _cellSize - 1;
            MarkRealCellsDirty(min, max, _dirtyChunks, _playableMapRealSize, _chunksPerSide);
        }

        /// <summary>
        /// Marks the chunks under a rectangle of real cells (inclusive) as changed. Chunks next to
        /// a changed chunk need no mark: the links on all four sides of a changed chunk are rebuilt.
        /// </summary>
        private static void MarkRealCellsDirty(int2 min, int2 max, NativeArray<bool> dirtyChunks,
            int playableMapRealSize, int chunksPerSide)
        {
            min = math.max(min, 0);
            max = math.min(max, playableMapRealSize - 1);
            if (math.any(min > max))
            {
                return;
            }

            var chunkMin = min / RegionSize;
            var chunkMax = max / RegionSize;
            for (int y = chunkMin.y; y <= chunkMax.y; y++)
            {
                for (int x = chunkMin.x; x <= chunkMax.x; x++)
                {
                    dirtyChunks[y * chunksPerSide + x] = true;
                }
            }
        }

        /// <summary>
        /// Rebuilds the regions of every changed chunk, the links on their borders and all areas,
        /// and drops the flow fields and path keys of the regions that were replaced. Before the
        /// initial build it does nothing, and the marks stay for that build.
        /// </summary>
        private void RebuildDirtyChunks()
        {
            if (!RegionsBuilt)
            {
                return;
            }

            var dirty = new NativeList<int>(Allocator.Temp);
            for (int i = 0; i < _dirtyChunks.Length; i++)
            {
                if (_dirtyChunks[i])
                {
                    dirty.Add(i);
                }
            }

            if (dirty.Length == 0)
            {
                dirty.Dispose();
                return;
            }

            var removed = new NativeParallelHashMap<int, Empty>(64, Allocator.Temp);

            // All old regions go first, so that links between two changed chunks are removed once.
            for (int i = 0; i < dirty.Length; i++)
            {
                var chunk = dirty[i];
                if (_chunkRegions.TryGetFirstValue(chunk, out var regionId, out var iterator))
                {
                    do
                    {
                        RemoveRegion(regionId);
                        removed.TryAdd(regionId, Empty.Null);
                    } while (_chunkRegions.TryGetNextValue(out regionId, ref iterator));
                }

                _chunkRegions.Remove(chunk);
            }

            for (int i = 0; i < dirty.Length; i++)
            {
                BuildChunkRegions(dirty[i]);
            }

            // Each chunk builds its right and top borders, and its left and bottom borders only when
            // the chunk on the other side did not change (otherwise that chunk builds them).
            for (int i = 0; i < dirty.Length; i++)
            {
                var chunk = dirty[i];
                var cx = chunk % _chunksPerSide;
                var cy = chunk / _chunksPerSide;

                if (cx + 1 < _chunksPerSide)
                {
                    BuildBorderLinks(cx + 1, cy, true);
                }

                if (cx > 0 && !_dirtyChunks[chunk - 1])
                {
                    BuildBorderLinks(cx, cy, true);
                }

                if (cy + 1 < _chunksPerSide)
                {
                    BuildBorderLinks(cx, cy + 1, false);
                }

                if (cy > 0 && !_dirtyChunks[chunk - _chunksPerSide])
                {
                    BuildBorderLinks(cx, cy, false);
                }
            }

            for (int i = 0; i < dirty.Length; i++)
            {
                _dirtyChunks[dirty[i]] = false;
            }

            RebuildAreas();
            PurgePaths(removed);

            _state[HasUpdatesSlot] = 1;

            removed.Dispose();
            dirty.Dispose();
        }

        /// <summary>
        /// Removes a region, its links (also from the regions on their other side) and its link
        /// memory.
        /// </summary>
        private void RemoveRegion(int regionId)
        {
            if (!_regions.TryGetValue(regionId, out var region))
            {
                return;
            }

            for (int i = 0; i < region.LinksCount; i++)
            {
                var linkHash = region.GetLink(i);
                if (!_links.TryGetValue(linkHash, out var link))
                {
                    continue;
                }

                var otherId = link.regions.x == regionId ? link.regions.y : link.regions.x;
                if (_regions.TryGetValue(otherId, out var other) && other.HasLink(linkHash))
                {
                    // The link list is shared by every copy of a region, so the copy is enough.
                    other.RemoveLink(linkHash);
                }

                _links.Remove(linkHash);
            }

            region.Dispose();
            _regions.Remove(regionId);
        }

        /// <summary>
        /// True when units can stand on a real cell: its full map cell is Walkable and no obstacle
        /// covers it.
        /// </summary>
        private bool IsRealCellWalkable(int x, int y)
        {
            var playableIndex = (y / _cellSize) * _playableMapCellSize + x / _cellSize;
            var flags = _fullCellMap[_playableCellsIndexes[playableIndex]];
            return (flags & GlobalMapCellFlags.Walkable) != 0 && _obstacleCounts[y * _playableMapRealSize + x] <= 0;
        }

        /// <summary>
        /// Up, right, down and left neighbour offsets for k from 0 to 3.
        /// </summary>
        private static int2 NeighbourOffset(int k)
        {
            switch (k)
            {
                case 0: return new int2(0, 1);
                case 1: return new int2(1, 0);
                case 2: return new int2(0, -1);
                default: return new int2(-1, 0);
            }
        }

        /// <summary>
        /// Splits the walkable cells of one chunk into 4-connected regions with new ids.
        /// </summary>
        private void BuildChunkRegions(int chunk)
        {
            var min = new int2(chunk % _chunksPerSide, chunk / _chunksPerSide) * RegionSize;
            var max = math.min(min + RegionSize, _playableMapRealSize) - 1;

            // 0 marks a walkable cell that no region has taken yet.
            for (int y = min.y; y <= max.y; y++)
            {
                for (int x = min.x; x <= max.x; x++)
                {
                    _playableRealMap[y * _playableMapRealSize + x] = IsRealCellWalkable(x, y) ? 0 : -1;
                }
            }

            var open = new NativeList<int2>(RegionSize * RegionSize, Allocator.Temp);
            for (int y = min.y; y <= max.y; y++)
            {
                for (int x = min.x; x <= max.x; x++)
                {
                    if (_playableRealMap[y * _playableMapRealSize + x] != 0)
                    {
                        continue;
                    }

                    var regionId = _state[NextRegionIdSlot];
                    _state[NextRegionIdSlot] = regionId + 1;

                    var regionMin = new int2(x, y);
                    var regionMax = new int2(x, y);
                    open.Clear();
                    open.Add(new int2(x, y));
                    _playableRealMap[y * _playableMapRealSize + x] = regionId;

                    for (int j = 0; j < open.Length; j++)
                    {
                        var current = open[j];
                        regionMin = math.min(regionMin, current);
                        regionMax = math.max(regionMax, current);

                        for (int k = 0; k < 4; k++)
                        {
                            var next = current + NeighbourOffset(k);
                            if (math.any(next < min) || math.any(next > max))
                            {
                                continue;
                            }

                            var nextIndex = next.y * _playableMapRealSize + next.x;
                            if (_playableRealMap[nextIndex] != 0)
                            {
                                continue;
                            }

                            _playableRealMap[nextIndex] = regionId;
                            open.Add(next);
                        }
                    }

                    _regions.Add(regionId, new Region
                    {
                        regionId = regionId,
                        areaId = -1,
                        minBounds = regionMin,
                        maxBounds = regionMax
                    });
                    _chunkRegions.Add(chunk, regionId);
                }
            }

            open.Dispose();
        }

        /// <summary>
        /// Links the regions on the two sides of the left (vertical) or bottom border of chunk
        /// (cx, cy). A link is a run of border cells where the same two regions face each other;
        /// its origin is the first cell of the run on the chunk's side of the border, the region
        /// pair is (outer side, chunk side), and it runs along y (Horizontal, crossed along x) or
        /// along x (Right, crossed along y).
        /// </summary>
        private void BuildBorderLinks(int cx, int cy, bool vertical)
        {
            var chunkMin = new int2(cx, cy) * RegionSize;
            var along = vertical ? new int2(0, 1) : new int2(1, 0);
            var across = vertical ? new int2(1, 0) : new int2(0, 1);
            var length = math.min(RegionSize, _playableMapRealSize - (vertical ? chunkMin.y : chunkMin.x));
            // Path finding reads the Right bit as a link running along x and MoveSystem reads
            // Horizontal as one running along y, so a link along y is Horizontal without Right.
            var direction = vertical ? LinkDirection.Horizontal & ~LinkDirection.Right : LinkDirection.Right;

            var runStart = 0;
            var runPair = new int2(-1, -1);
            for (int i = 0; i <= length; i++)
            {
                var pair = new int2(-1, -1);
                if (i < length)
                {
                    var inner = chunkMin + along * i;
                    var outer = inner - across;
                    pair = new int2(_playableRealMap[outer.y * _playableMapRealSize + outer.x],
                        _playableRealMap[inner.y * _playableMapRealSize + inner.x]);
                }

                if (math.all(pair == runPair))
                {
                    continue;
                }

                if (math.all(runPair > 0))
                {
                    AddLink(new RegionLink(chunkMin + along * runStart, runPair, i - runStart, direction));
                }

                runStart = i;
                runPair = pair;
            }
        }

        private void AddLink(RegionLink link)
        {
            var linkHash = link.GetHashCode();
            if (!_links.TryAdd(linkHash, link))
            {
                return;
            }

            var first = _regions[link.regions.x];
            var second = _regions[link.regions.y];
            if (first.HasLink(linkHash) || second.HasLink(linkHash))
            {
                _links.Remove(linkHash);
                return;
            }

            // The first link allocates the region's link list in this copy, so it is written back.
            first.AddLink(linkHash);
            _regions[link.regions.x] = first;
            second.AddLink(linkHash);
            _regions[link.regions.y] = second;
        }

        /// <summary>
        /// Groups regions joined by links into areas. A group keeps an area id that one of its
        /// regions already had, when no other group took it first, so areas away from a change
        /// keep their ids.
        /// </summary>
        private void RebuildAreas()
        {
            var regionIds = _regions.GetKeyArray(Allocator.Temp);
            var visited = new NativeParallelHashMap<int, Empty>(regionIds.Length, Allocator.Temp);
            var claimed = new NativeParallelHashMap<int, Empty>(16, Allocator.Temp);
            var group = new NativeList<int>(64, Allocator.Temp);

            _areas.Clear();

            for (int i = 0; i < regionIds.Length; i++)
            {
                if (!visited.TryAdd(regionIds[i], Empty.Null))
                {
                    continue;
                }

                group.Clear();
                group.Add(regionIds[i]);
                var areaId = -1;

                for (int j = 0; j < group.Length; j++)
                {
                    var region = _regions[group[j]];
                    if (areaId < 0 && region.areaId > 0 && !claimed.ContainsKey(region.areaId))
                    {
                        areaId = region.areaId;
                    }

                    for (int k = 0; k < region.LinksCount; k++)
                    {
                        var link = _links[region.GetLink(k)];
                        var otherId = link.regions.x == region.regionId ? link.regions.y : link.regions.x;
                        if (visited.TryAdd(otherId, Empty.Null))
                        {
                            group.Add(otherId);
                        }
                    }
                }

                if (areaId < 0)
                {
                    areaId = _state[NextAreaIdSlot];
                    _state[NextAreaIdSlot] = areaId + 1;
                }

                claimed.TryAdd(areaId, Empty.Null);
                _areas.TryAdd(areaId, new Area { areaId = areaId, regionsCount = group.Length });

                for (int j = 0; j < group.Length; j++)
                {
                    var region = _regions[group[j]];
                    region.areaId = areaId;
                    _regions[group[j]] = region;
                }
            }

            group.Dispose();
            claimed.Dispose();
            visited.Dispose();
            regionIds.Dispose();
        }

        /// <summary>
        /// Drops what path finding kept for replaced regions: their flow fields, fields leading
        /// into them, and every path key of a request whose path crossed one of them, so the
        /// agents on those paths ask for a new path.
        /// </summary>
        private void PurgePaths(NativeParallelHashMap<int, Empty> removed)
        {
            if (removed.Count() == 0)
            {
                return;
            }

            var requests = new NativeParallelHashMap<int, Empty>(16, Allocator.Temp);
            var removedIds = removed.GetKeyArray(Allocator.Temp);
            for (int i = 0; i < removedIds.Length; i++)
            {
                if (_regionUniqueRequestId.TryGetFirstValue(removedIds[i], out var requestId, out var iterator))
                {
                    do
                    {
                        requests.TryAdd(requestId, Empty.Null);
                    } while (_regionUniqueRequestId.TryGetNextValue(out requestId, ref iterator));
                }

                _regionUniqueRequestId.Remove(removedIds[i]);
            }

            var requestIds = requests.GetKeyArray(Allocator.Temp);
            for (int i = 0; i < requestIds.Length; i++)
            {
                if (_uniqueRequestIdRegion.TryGetFirstValue(requestIds[i], out var regionId, out var iterator))
                {
                    do
                    {
                        var pathKey = new PathKey { regionId = regionId, uniqueRequestId = requestIds[i] };
                        if (!_requestKeyToFlowFieldKey.TryGetValue(pathKey, out var fieldKey))
                        {
                            continue;
                        }

                        _requestKeyToFlowFieldKey.Remove(pathKey);
                        if (!fieldKey.isGoal && removed.ContainsKey(fieldKey.targetNeighbour) &&
                            !removed.ContainsKey(fieldKey.regionId) && _regionFields.HasFlowField(fieldKey))
                        {
                            _regionFields.RemoveField(fieldKey);
                        }
                    } while (_uniqueRequestIdRegion.TryGetNextValue(out regionId, ref iterator));
                }

                _uniqueRequestIdRegion.Remove(requestIds[i]);
            }

            _regionFields.PurgeFieldsForRegion(removed);

            requestIds.Dispose();
            removedIds.Dispose();
            requests.Dispose();
        }

        #endregion
    }
}
