using System;
using ScriptableObjectDefinitions.Structs;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Utility.EnumsStorage;

namespace Utility.NativeContainers
{
    /// <summary>
    /// The map of one side (friendly or enemy). It holds two grids over the same ground, both
    /// centred on the world origin and laid out row by row:
    /// - the full cell map, MapFullCellSize cells a side of CellSize world units each, with the
    ///   GlobalMapCellFlags of every cell; the playable square of PlayableMapCellSize cells sits in
    ///   its middle;
    /// - the playable real map, PlayableMapRealSize cells a side of one world unit each, covering
    ///   only the playable square. Each of its cells holds the id of the region it belongs to, or
    ///   -1 when units cannot stand there (the full cell is not Walkable or an obstacle covers it).
    /// Regions are the connected walkable parts of each RegionSize square chunk of the real map;
    /// links join regions across chunk borders, and areas are the groups of regions joined by
    /// links, so two positions are reachable from each other exactly when they share an area.
    /// All state lives in native containers, so copies of the struct share it; Dispose once.
    /// </summary>
    public partial struct GlobalMap : IDisposable
    {
        /// <summary>
        /// Side of a region chunk in real cells; a region flow field has at most
        /// RegionSize * RegionSize entries.
        /// </summary>
        private const int RegionSize = 20;

        private const int NextRegionIdSlot = 0;
        private const int NextAreaIdSlot = 1;
        private const int HasUpdatesSlot = 2;
        private const int RegionsBuiltSlot = 3;
        private const int StateLength = 4;

        #region DATA

        private readonly int _cellSize;
        private readonly int _mapFullCellSize;
        private readonly int _playableMapCellSize;
        private readonly int _playableMapRealSize;
        private readonly int _chunksPerSide;
        private readonly Allocator _allocator;

        private NativeArray<GlobalMapCellFlags> _fullCellMap;
        private NativeArray<int> _playableCellsIndexes;
        private NativeArray<int> _playableRealMap;
        private NativeArray<int> _obstacleCounts;
        private NativeArray<bool> _dirtyChunks;
        private NativeArray<float> _shorelineSDFMap;
        private NativeArray<float3> _cursedGroundCells;
        private NativeArray<int> _state;

        private NativeParallelHashMap<int, Entity> _resourceSources;
        private NativeParallelHashMap<int, Region> _regions;
        private NativeParallelHashMap<int, RegionLink> _links;
        private NativeParallelHashMap<int, Area> _areas;
        private NativeParallelMultiHashMap<int, int> _chunkRegions;

        private FlowField _regionFields;
        private NativeParallelHashMap<PathKey, FlowFieldKey> _requestKeyToFlowFieldKey;
        private NativeParallelMultiHashMap<int, int> _regionUniqueRequestId;
        private NativeParallelMultiHashMap<int, int> _uniqueRequestIdRegion;

        private NativeParallelMultiHashMap<int, MapObjectPlacement> _placements;
        private NativeList<MapObjectPlacement> _placementsForSave;

        #endregion

        #region PROPERTIES

        /// <summary>
        /// World units per side of a full map cell.
        /// </summary>
        public int CellSize => _cellSize;
        public int CellSizeHalf => _cellSize / 2;

        /// <summary>
        /// Cells per side of the full map.
        /// </summary>
        public int MapFullCellSize => _mapFullCellSize;
        public int MapFullCellSizeSquared => _mapFullCellSize * _mapFullCellSize;

        /// <summary>
        /// Cells per side of the playable square.
        /// </summary>
        public int PlayableMapCellSize => _playableMapCellSize;

        /// <summary>
        /// World units per side of the playable square, which is also the side of the real map.
        /// </summary>
        public int PlayableMapRealSize => _playableMapRealSize;
        public int PlayableMapRealSizeHalf => _playableMapRealSize / 2;

        /// <summary>
        /// Flags of every full map cell, indexed y * MapFullCellSize + x.
        /// </summary>
        public NativeArray<GlobalMapCellFlags> FullCellMap => _fullCellMap;

        /// <summary>
        /// Full map cell index of each playable cell, indexed y * PlayableMapCellSize + x.
        /// </summary>
        public NativeArray<int> PlayableCellsIndexes => _playableCellsIndexes;

        /// <summary>
        /// Region id of each real cell (one world unit), indexed y * PlayableMapRealSize + x, or -1
        /// for a cell units cannot stand on.
        /// </summary>
        public NativeArray<int> PlayableRealMap => _playableRealMap;

        /// <summary>
        /// Signed distance of each full map cell to the shoreline: positive on water, negative on
        /// land, in cells.
        /// </summary>
        public NativeArray<float> ShorelineSDFMap => _shorelineSDFMap;

        /// <summary>
        /// Curse state of each full map cell: x is the time the curse started (negated once it
        /// was broken), y the time of the last change, z is 1 while the cell is cursed.
        /// </summary>
        public NativeArray<float3> CursedGroundCells => _cursedGroundCells;

        /// <summary>
        /// Resource source entity on each playable cell, keyed by playable cell index.
        /// </summary>
        public NativeParallelHashMap<int, Entity> ResourceSources => _resourceSources;

        public NativeParallelHashMap<int, Region> Regions => _regions;

        /// <summary>
        /// Links keyed by their hash, which is what Region.GetLink returns.
        /// </summary>
        public NativeParallelHashMap<int, RegionLink> Links => _links;

        public NativeParallelHashMap<int, Area> Areas => _areas;

        /// <summary>
        /// Flow fields generated for path requests, one per region and target.
        /// </summary>
        public FlowField RegionFields => _regionFields;

        /// <summary>
        /// Flow field to follow in a region for a path request id.
        /// </summary>
        public NativeParallelHashMap<PathKey, FlowFieldKey> RequestKeyToFlowFieldKey => _requestKeyToFlowFieldKey;

        /// <summary>
        /// Path request ids that pass through each region.
        /// </summary>
        public NativeParallelMultiHashMap<int, int> RegionUniqueRequestId => _regionUniqueRequestId;

        /// <summary>
        /// Regions each path request id passes through.
        /// </summary>
        public NativeParallelMultiHashMap<int, int> UniqueRequestIdRegion => _uniqueRequestIdRegion;

        /// <summary>
        /// True from the moment regions changed after the initial build until ResetUpdates.
        /// </summary>
        public bool HasUpdates => _state[HasUpdatesSlot] != 0;

        #endregion

        /// <summary>
        /// Creates an empty map: every cell None, no regions. The cell flags come later through
        /// CopyFrom, obstacles through the rasterize calls, and regions through
        /// BuildInitialRegionsLinksAreas.
        /// </summary>
        /// <param name="mapWidth">Cells per side of the full map.</param>
        /// <param name="cellSize">World units per side of a cell.</param>
        /// <param name="playMapSize">Cells per side of the playable square.</param>
        public GlobalMap(int mapWidth, int cellSize, int playMapSize, Allocator allocator)
        {
            _cellSize = cellSize;
            _mapFullCellSize = mapWidth;
            _playableMapCellSize = playMapSize;
            _playableMapRealSize = playMapSize * cellSize;
            _chunksPerSide = (_playableMapRealSize + RegionSize - 1) / RegionSize;
            _allocator = allocator;

            var fullCount = mapWidth * mapWidth;
            var realCount = _playableMapRealSize * _playableMapRealSize;

            _fullCellMap = new NativeArray<GlobalMapCellFlags>(fullCount, allocator);
            _playableCellsIndexes = new NativeArray<int>(playMapSize * playMapSize, allocator);
            _playableRealMap = new NativeArray<int>(realCount, allocator);
            _obstacleCounts = new NativeArray<int>(realCount, allocator);
            _dirtyChunks = new NativeArray<bool>(_chunksPerSide * _chunksPerSide, allocator);
            _shorelineSDFMap = new NativeArray<float>(fullCount, allocator);
            _cursedGroundCells = new NativeArray<float3>(fullCount, allocator);
            _state = new NativeArray<int>(StateLength, allocator);
            _state[NextRegionIdSlot] = 1;
            _state[NextAreaIdSlot] = 1;

            _resourceSources = new NativeParallelHashMap<int, Entity>(256, allocator);
            _regions = new NativeParallelHashMap<int, Region>(1024, allocator);
            _links = new NativeParallelHashMap<int, RegionLink>(2048, allocator);
            _areas = new NativeParallelHashMap<int, Area>(64, allocator);
            _chunkRegions = new NativeParallelMultiHashMap<int, int>(1024, allocator);

            _regionFields = new FlowField(1024, allocator);
            _requestKeyToFlowFieldKey = new NativeParallelHashMap<PathKey, FlowFieldKey>(1024, allocator);
            _regionUniqueRequestId = new NativeParallelMultiHashMap<int, int>(1024, allocator);
            _uniqueRequestIdRegion = new NativeParallelMultiHashMap<int, int>(1024, allocator);

            _placements = new NativeParallelMultiHashMap<int, MapObjectPlacement>(64, allocator);
            _placementsForSave = new NativeList<MapObjectPlacement>(64, allocator);

            // The playable square starts PlayableMapCellSize / 2 cells before the full map centre
            // on both axes.
            var offset = mapWidth / 2 - playMapSize / 2;
            for (int y = 0; y < playMapSize; y++)
            {
                for (int x = 0; x < playMapSize; x++)
                {
                    _playableCellsIndexes[y * playMapSize + x] = (y + offset) * mapWidth + x + offset;
                }
            }

            for (int i = 0; i < realCount; i++)
            {
                _playableRealMap[i] = -1;
            }
        }

        #region CELLS AND POSITIONS

        /// <summary>
        /// Copies cell flags into the full map; the array holds MapFullCellSizeSquared cells.
        /// </summary>
        public void CopyFrom(GlobalMapCellFlags[] cells)
        {
            _fullCellMap.CopyFrom(cells);
        }

        /// <summary>
        /// Full map cell that holds a world position; it may lie outside the map.
        /// </summary>
        public int2 GetFullMapCellByPos(float3 position)
        {
            return (int2)math.floor(position.xz / _cellSize) + _mapFullCellSize / 2;
        }

        /// <summary>
        /// Index of the full map cell that holds a world position, or -1 outside the map.
        /// </summary>
        public int GetFullMapCellIndexByPos(float2 position)
        {
            return GetFullMapCellIndexByCellPos((int2)math.floor(position / _cellSize) + _mapFullCellSize / 2);
        }

        /// <summary>
        /// Index of a full map cell, or -1 outside the map.
        /// </summary>
        public int GetFullMapCellIndexByCellPos(int2 cellPosition)
        {
            if (math.any(cellPosition < 0) || math.any(cellPosition >= _mapFullCellSize))
            {
                return -1;
            }

            return cellPosition.y * _mapFullCellSize + cellPosition.x;
        }

        /// <summary>
        /// Flags of the full map cell that holds a world position; None outside the map.
        /// </summary>
        public GlobalMapCellFlags GetFullMapCellValueByPos(float2 position)
        {
            var index = GetFullMapCellIndexByPos(position);
            return index < 0 ? GlobalMapCellFlags.None : _fullCellMap[index];
        }

        /// <summary>
        /// Flags of a full map cell; None outside the map.
        /// </summary>
        public GlobalMapCellFlags GetFullMapCellValueByCellPos(int2 cellPosition)
        {
            var index = GetFullMapCellIndexByCellPos(cellPosition);
            return index < 0 ? GlobalMapCellFlags.None : _fullCellMap[index];
        }

        /// <summary>
        /// World position of the lower left corner of a full map cell.
        /// </summary>
        public float2 GetPosFromFullMapCell(int2 cellPosition)
        {
            return (float2)((cellPosition - _mapFullCellSize / 2) * _cellSize);
        }

        /// <summary>
        /// Sets (set true) or clears the given bits on one full map cell. A change of the Walkable
        /// bit after the regions were built rebuilds the regions under the cell.
        /// </summary>
        public void UpdateFullMapCellIndexByIndex(int index, GlobalMapCellFlags flags, bool set)
        {
            var before = _fullCellMap[index];
            _fullCellMap[index] = set ? before | flags : before & ~flags;

            if (((before ^ _fullCellMap[index]) & GlobalMapCellFlags.Walkable) != 0 && RegionsBuilt)
            {
                MarkFullCellsDirty(new int4(index % _mapFullCellSize, index / _mapFullCellSize,
                    index % _mapFullCellSize, index / _mapFullCellSize));
                RebuildDirtyChunks();
            }
        }

        /// <summary>
        /// Index of the playable cell that holds a world position, or -1 outside the playable
        /// square. It indexes PlayableCellsIndexes and ResourceSources.
        /// </summary>
        public int GetPlayableMapCellIndex(float2 position)
        {
            var cell = (int2)math.floor(position / _cellSize) + _playableMapCellSize / 2;
            if (math.any(cell < 0) || math.any(cell >= _playableMapCellSize))
            {
                return -1;
            }

            return cell.y * _playableMapCellSize + cell.x;
        }

        /// <summary>
        /// Index of a real map cell given by its position on the real map.
        /// </summary>
        public static int GetPlayableMapCellIndex(int2 realCellPosition, int playableMapRealSize)
        {
            return math.mad(realCellPosition.y, playableMapRealSize, realCellPosition.x);
        }

        /// <summary>
        /// Index of the real map cell that holds a world position; positions outside the
        /// playable square give -1.
        /// </summary>
        public static int GetPlayableMapCellIndexFromWorldPos(float2 position, int playableMapRealSizeHalf,
            int playableMapRealSize)
        {
            var cell = (int2)math.floor(position) + playableMapRealSizeHalf;
            if (math.any(cell < 0) || math.any(cell >= playableMapRealSize))
            {
                return -1;
            }

            return math.mad(cell.y, playableMapRealSize, cell.x);
        }

        /// <summary>
        /// Index of the real map cell that holds a world position, or -1 outside the playable
        /// square; it also indexes the fog maps, which share the real map's layout.
        /// </summary>
        public int GetPlayableMapRealCellIndex(float2 position)
        {
            return GetPlayableMapCellIndexFromWorldPos(position, PlayableMapRealSizeHalf, _playableMapRealSize);
        }

        public int GetPlayableMapRealCellIndex(int2 position)
        {
            return GetPlayableMapCellIndexFromWorldPos(position, PlayableMapRealSizeHalf, _playableMapRealSize);
        }

        /// <summary>
        /// Index in a size by size grid centred on the origin of the cell that holds a world
        /// position, for example a playable cell with the playable sizes.
        /// </summary>
        public static int GetMapCellIndexByPos(float3 position, int mapSizeHalf, int mapSize, int cellSize)
        {
            var cell = (int2)math.floor(position.xz / cellSize) + mapSizeHalf;
            return math.mad(cell.y, mapSize, cell.x);
        }

        /// <summary>
        /// Column and row of a cell index in a grid with mapSize cells per row.
        /// </summary>
        public static int2 GetCellByIndex(int index, int mapSize)
        {
            return new int2(index % mapSize, index / mapSize);
        }

        /// <summary>
        /// True when a world position lies inside the playable square.
        /// </summary>
        public bool InsidePlayMapReal(float2 position)
        {
            return math.all(position >= -PlayableMapRealSizeHalf) && math.all(position < PlayableMapRealSizeHalf);
        }

        /// <summary>
        /// Clamps a world position into the playable square, 0.01 inside its border.
        /// </summary>
        public float2 ClampPlayMapReal(float2 position)
        {
            return math.clamp(position, -PlayableMapRealSizeHalf + 0.01f, PlayableMapRealSizeHalf - 0.01f);
        }

        /// <summary>
        /// Moves a position so that a footprint of width by length cells, turned by the
        /// orientation, covers whole cells: an even side is centred on a cell border, an odd side
        /// on a cell centre.
        /// </summary>
        public void StickToCellGrid(ref float3 position, int width, int length, OrientationType orientation)
        {
            var size = orientation == OrientationType.Left || orientation == OrientationType.Right
                ? new int2(length, width)
                : new int2(width, length);

            position.x = StickAxis(position.x, size.x);
            position.z = StickAxis(position.z, size.y);
        }

        private float StickAxis(float value, int cells)
        {
            if (cells % 2 == 0)
            {
                // A cell centre lies half way between two borders: it is taken away from zero
                // alike on every cell (math.round takes the even one, every other border).
                return (float)Math.Round(value / _cellSize, MidpointRounding.AwayFromZero) * _cellSize;
            }

            return math.floor(value / _cellSize) * _cellSize + _cellSize / 2f;
        }

        #endregion

        #region INTERFACES

        [Attributes.ExcludeFromDocs]
        public void Dispose()
        {
            if (_regions.IsCreated)
            {
                var regions = _regions.GetValueArray(Allocator.Temp);
                for (int i = 0; i < regions.Length; i++)
                {
                    regions[i].Dispose();
                }

                regions.Dispose();
                _regions.Dispose();
            }

            if (_regionFields.IsCreated)
            {
                _regionFields.Dispose();
            }

            _fullCellMap.Dispose();
            _playableCellsIndexes.Dispose();
            _playableRealMap.Dispose();
            _obstacleCounts.Dispose();
            _dirtyChunks.Dispose();
            _shorelineSDFMap.Dispose();
            _cursedGroundCells.Dispose();
            _state.Dispose();
            _resourceSources.Dispose();
            _links.Dispose();
            _areas.Dispose();
            _chunkRegions.Dispose();
            _requestKeyToFlowFieldKey.Dispose();
            _regionUniqueRequestId.Dispose();
            _uniqueRequestIdRegion.Dispose();
            _placements.Dispose();
            _placementsForSave.Dispose();
        }

        #endregion
    }
}
