/*
 * Keeps a uniform grid spatial hash of entities over a square playable area centred on the world
 * origin, with an optional coarse occupancy map of larger blocks. Add and AddParallel put an
 * entity into every detail cell its bounds cover and mark the blocks around those cells. Searches
 * keep their state in heap memory reached through iterator wrappers, so it survives between calls.
 * There are two kinds: an expanding square-ring search around a point, which skips blocks marked
 * empty, and a walk along the grid cells a line segment crosses. LazyInitialize must run before
 * use, Clear or ClearAndCheckCapacityAsync empties the maps before they are refilled, and Dispose
 * frees everything.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;
using Unity.Mathematics;
using Components.SingletonComponents;
using Attributes;

namespace Utility
{
    /// <summary>
    /// Copies of this struct share the native containers and the iterator memory, because they copy
    /// handles and pointers rather than the data behind them.
    /// </summary>
    public struct SpatialSearchMap : IDisposable
    {
        /// <summary>
        /// Side length of the playable square in world units, taken as playableMapSize times
        /// cellSize; each conversion adds the half size to move centred world positions into the
        /// range 0.._realMapSize.
        /// </summary>
        int _realMapSize;
        int _realMapSizeHalf;

        /// <summary>
        /// Key is a row-major detail cell index; the values are the entities whose bounds touch
        /// that cell, so one entity can sit under many keys.
        /// </summary>
        [NativeDisableContainerSafetyRestriction]
        NativeParallelMultiHashMap<int, Entity> _spatialMap;
        [NativeDisableContainerSafetyRestriction]
        NativeParallelMultiHashMap<int, Entity>.ParallelWriter _spatialMapParallel;

        bool _isCreated;
        bool _parallelUsageIntended;
        bool _withLowLevel;

        /// <summary>
        /// World size of a detail cell and the number of detail cells along one side of the map.
        /// </summary>
        int _resolution;
        int _mapWidth;

        /// <summary>
        /// World size of a coarse block, how many detail cells span one block side, and the number
        /// of blocks along one side of the map.
        /// </summary>
        int _topLevelResolutionInDetailResolution;
        int _topLevelResolution;
        int _mapWidthTopLevel;

        /// <summary>
        /// Used as a set: a block index is present once some detail cell inside it received an
        /// entity, and the stored value is always true.
        /// </summary>
        [NativeDisableContainerSafetyRestriction]
        NativeParallelHashMap<int, bool> _topLevelMap;
        [NativeDisableContainerSafetyRestriction]
        NativeParallelHashMap<int, bool>.ParallelWriter _topLevelMapParallel;

        /// <summary>
        /// These wrappers hold a pointer to heap-allocated search state, so every copy of a wrapper
        /// sees the same progress; only the hash-map iterator inside a wrapper is held by value.
        /// </summary>
        SpatialIterator _it;
        SpatialTraversLineIterator _itTravers;
        /// <summary>
        /// Arrays of JobsUtility.MaxJobThreadCount iterators indexed by job thread index, or null
        /// when parallel use was not requested.
        /// </summary>
        [NativeDisableUnsafePtrRestriction]
        unsafe SpatialIterator* _itParallel;
        [NativeDisableUnsafePtrRestriction]
        unsafe SpatialTraversLineIterator* _itTraversParallel;

        public bool IsCreated => _isCreated;
        /// <summary>
        /// Counts entity-cell pairs, so an entity covering four cells counts four; a count of zero
        /// makes IterateProcess stop at once.
        /// </summary>
        public int CurrentDetailCount => _spatialMap.Count();
        public int Capacity
        {
            get
            {
                return _spatialMap.Capacity;
            }
            set
            {
                _spatialMap.Capacity = value;
            }
        }

        /// <summary>
        /// Reads Current from the heap state that Iterate fills; the value is meaningful only after
        /// a call that returned true with skip false.
        /// </summary>
        public Entity GetCurrentEntitySingle()
        {
            return GetCurrentEntity(ref _it);
        }
        public Entity GetCurrentEntityTraversSingle()
        {
            return GetCurrentEntity(ref _itTravers);
        }
        /// <summary>
        /// The slot is read as a copy, but its pointer leads to the same state that IterateParallel
        /// advanced for this threadIndex.
        /// </summary>
        public unsafe Entity GetCurrentEntityParallel(int threadIndex)
        {
            var it = UnsafeUtility.ReadArrayElement<SpatialIterator>(_itParallel, threadIndex);
            return GetCurrentEntity(ref it);
        }
        public unsafe Entity GetCurrentEntityTraversParallel(int threadIndex)
        {
            var it = UnsafeUtility.ReadArrayElement<SpatialTraversLineIterator>(_itTraversParallel, threadIndex);
            return GetCurrentEntity(ref it);
        }

        Entity GetCurrentEntity(ref SpatialIterator it)
        {
            unsafe
            {
                return it._iterator->Current;
            }
        }

        Entity GetCurrentEntity(ref SpatialTraversLineIterator it)
        {
            unsafe
            {
                return it._iterator->Current;
            }
        }

        /// <summary>
        /// Runs once; later calls return at once even when given other arguments. It needs a
        /// CurrentSettingsSingleton, and the rest of the struct relies on the sizes and allocations
        /// set here.
        /// </summary>
        public unsafe void LazyInitialize(SystemBase system, int resolution, bool parallelUsageIntended = true, bool withLowLevel = true)
        {
            if (_isCreated)
            {
                return;
            }

            var settings = system.GetSingleton<CurrentSettingsSingleton>();
            var mapSize = settings.missionDifficultyConfiguration.mapGenerator.data.common.playableMapSize;
            var cellSize = settings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize;

            _isCreated = true;
            _realMapSize = mapSize * cellSize;
            _realMapSizeHalf = _realMapSize/2;

            // With the coarse layer, detail cells are fixed at 5 world units and resolution
            // becomes the block size; for example a 1000-unit map with resolution 20 gives 50 by
            // 50 blocks, 200 by 200 detail cells and 4 detail cells per block side, all using
            // integer division.
            if (withLowLevel)
            {
                _topLevelResolution = resolution;
                _topLevelResolutionInDetailResolution = resolution / 5;
                _mapWidthTopLevel = _realMapSize / _topLevelResolution;
                _topLevelMap = new NativeParallelHashMap<int, bool>(_mapWidthTopLevel * _mapWidthTopLevel, Allocator.Persistent);
            }
            else
            {
                // Without the coarse layer, the top-level map is still created with capacity 1 so
                // that clearing and disposal can treat it the same way, and the detail cell size
                // is the given resolution.
                _topLevelMap = new NativeParallelHashMap<int, bool>(1, Allocator.Persistent);
            }
            _topLevelMapParallel = _topLevelMap.AsParallelWriter();

            _resolution = withLowLevel ? 5 : resolution;

            _mapWidth = _realMapSize / _resolution;
            // Starts with room for one entry per detail cell; the room grows through Capacity or
            // ClearAndResizeJob.
            _spatialMap = new NativeParallelMultiHashMap<int, Entity>(_mapWidth * _mapWidth, Allocator.Persistent);
            _spatialMapParallel = _spatialMap.AsParallelWriter();

            _it = default;
            _itTravers = default;

            _it.Initialize(Allocator.Persistent);
            _itTravers.Initialize(Allocator.Persistent);

            _parallelUsageIntended = parallelUsageIntended;

            // Each possible job thread gets its own pair of iterators, so concurrent jobs advance
            // separate searches; the arrays are zeroed before each slot is written.
            if (parallelUsageIntended)
            {
                int sizeTraverse = UnsafeUtility.SizeOf<SpatialIterator>() * JobsUtility.MaxJobThreadCount;
                int sizeTraverseLine = UnsafeUtility.SizeOf<SpatialTraversLineIterator>() * JobsUtility.MaxJobThreadCount;
                _itParallel = (SpatialIterator*)UnsafeUtility.MallocTracked(sizeTraverse, UnsafeUtility.AlignOf<SpatialIterator>(), Allocator.Persistent, 0);
                _itTraversParallel = (SpatialTraversLineIterator*)UnsafeUtility.MallocTracked(sizeTraverseLine, UnsafeUtility.AlignOf<SpatialTraversLineIterator>(), Allocator.Persistent, 0);
                UnsafeUtility.MemClear(_itParallel, sizeTraverse);
                UnsafeUtility.MemClear(_itTraversParallel, sizeTraverseLine);
                for (int i = 0; i < JobsUtility.MaxJobThreadCount; ++i)
                {
                    var it = new SpatialIterator();
                    it.Initialize(Allocator.Persistent);
                    var itTraver = new SpatialTraversLineIterator();
                    itTraver.Initialize(Allocator.Persistent);
                    UnsafeUtility.WriteArrayElement(_itParallel, i, it);
                    UnsafeUtility.WriteArrayElement(_itTraversParallel, i, itTraver);
                }
            }
            else
            {
                _itParallel = null;
                _itTraversParallel = null;
            }

            _withLowLevel = withLowLevel;
        }

        [ExcludeFromDocs]
        public unsafe void SafeDispose()
        {
            // Clearing _isCreated first turns any repeat call into a no-op; each per-thread
            // iterator frees its own state before the arrays that hold them are freed.
            if (!_isCreated)
            {
                return;
            }
            _isCreated = false;

            _it.Dispose();
            _itTravers.Dispose();
            if (_spatialMap.IsCreated)
                _spatialMap.Dispose();
            if (_topLevelMap.IsCreated)
                _topLevelMap.Dispose();
            if (_parallelUsageIntended && _itParallel != null && _itTraversParallel != null)
            {
                for (int i = 0; i < JobsUtility.MaxJobThreadCount; ++i)
                {
                    UnsafeUtility.ReadArrayElement<SpatialIterator>(_itParallel, i).Dispose();
                    UnsafeUtility.ReadArrayElement<SpatialTraversLineIterator>(_itTraversParallel, i).Dispose();
                }
                UnsafeUtility.FreeTracked(_itParallel, Allocator.Persistent);
                UnsafeUtility.FreeTracked(_itTraversParallel, Allocator.Persistent);
                _itParallel = null;
                _itTraversParallel = null;
            }
        }

        public void Dispose()
        {
            SafeDispose();
        }

        /// <summary>
        /// Level 0 is the cell holding originalPos alone. The limit is ceil(range / _resolution),
        /// so a range of 12 with 5-unit cells gives 3, and a range of 0 gives 0, which
        /// IterateProcess treats as no limit. Every state field is overwritten, so the previous
        /// search does not have to have finished.
        /// </summary>
        public unsafe void BeginIterate(float2 originalPos, float range = 0f)
        {
            var pos = GetSpatialPosition(originalPos);

            _it._iterator->SearchLevel = 0;
            _it._iterator->SearchLevelLimit = (int)math.ceil(range / _resolution);
            _it._iterator->BeginPosition = pos - _it._iterator->SearchLevel;
            _it._iterator->CurrentPosition = _it._iterator->BeginPosition;
            _it._iterator->EndPosition = pos + _it._iterator->SearchLevel;
            _it._iterator->Current = Entity.Null;
            _it._iterator->Initialized = true;
            _it._iterator->HasEntities = false;
            _it._iterator->HasOnTopLevel = false;
            _it._iterator->HasAnythingOnSearchLevel = false;
            _it._iterator->Side = EnumsStorage.OrientationType.Bottom;
        }

        /// <summary>
        /// Call this until it returns false. True with skip false means GetCurrentEntitySingle
        /// holds a hit, and true with skip true means the search only moved to another cell. An
        /// entity covering several cells can be returned more than once.
        /// </summary>
        public bool Iterate(out bool skip, out bool levelEnded)
        {
            return IterateProcess(out skip, out levelEnded, ref _it);
        }

        /// <summary>
        /// Starts at ring floor(minRange / (sqrt(2) * _resolution)), which is the half side, in
        /// cells, of the square inscribed in a circle of radius minRange. For example, minRange 20
        /// with 5-unit cells gives 2.83, so ring 2, and the inner rings are never visited. The slot
        /// is written back so that the reset hash-map iterator persists.
        /// </summary>
        public unsafe void BeginIterateParallel(float2 originalPos, float range, float minRange, int threadIndex)
        {
            var pos = GetSpatialPosition(originalPos);

            var it = UnsafeUtility.ReadArrayElement<SpatialIterator>(_itParallel, threadIndex);
            it.Reset();

            it._iterator->SearchLevel = (int)math.floor(minRange * 2 / math.sqrt(2) / 2 / _resolution);
            it._iterator->SearchLevelLimit = (int)math.ceil(range / _resolution);
            it._iterator->BeginPosition = pos - it._iterator->SearchLevel;
            it._iterator->EndPosition = pos + it._iterator->SearchLevel;
            it._iterator->CurrentPosition = it._iterator->BeginPosition;
            it._iterator->Current = Entity.Null;
            it._iterator->Initialized = true;
            it._iterator->HasEntities = false;
            it._iterator->HasOnTopLevel = false;
            it._iterator->HasAnythingOnSearchLevel = false;
            it._iterator->Side = EnumsStorage.OrientationType.Bottom;

            UnsafeUtility.WriteArrayElement(_itParallel, threadIndex, it);
        }

        /// <summary>
        /// Works on a copy and writes it back because IterateProcess advances the hash-map
        /// iterator, which is held by value; the pointed-to state changes in place either way.
        /// </summary>
        public unsafe bool IterateParallel(out bool skip, out bool levelEnded, int threadIndex)
        {
            var it = UnsafeUtility.ReadArrayElement<SpatialIterator>(_itParallel, threadIndex);
            var result = IterateProcess(out skip, out levelEnded, ref it);
            UnsafeUtility.WriteArrayElement(_itParallel, threadIndex, it);
            return result;
        }

        /// <summary>
        /// Each call either yields one entity or makes one move to another cell, so callers loop on
        /// it.
        /// </summary>
        unsafe bool IterateProcess(out bool skip, out bool previousLevelEnded, ref SpatialIterator it)
        {
            skip = false;
            previousLevelEnded = false;
            if (CurrentDetailCount == 0)
            {
                return false;
            }

            // levelEnded mirrors EndLevel, which FinalizeLevel sets and the next MoveNext clears.
            // It is reported for each finished ring except the centre cell, whose completion only
            // raises the level to 1.
            if(it._iterator->SearchLevel > 1)
            {
                previousLevelEnded = it._iterator->EndLevel;
            }

            // The limit applies only above level 1 and only when positive: with a limit of 3, ring
            // 3 is fully visited and the search stops once the level reaches 4. Reset clears the
            // shared state so that stale flags are not reused.
            if (it._iterator->SearchLevel > 1 && it._iterator->SearchLevelLimit > 0 && it._iterator->SearchLevel > it._iterator->SearchLevelLimit)
            {
                it._iterator->Reset();
                return false;
            }

            // Computed once per cell and kept until MoveNext clears it. The centre cell, and every
            // cell when there is no coarse layer, counts as occupied. Cells outside the grid map
            // to -1, which is never a key, so they count as empty.
            if (!it._iterator->HasOnTopLevel)
            {
                it._iterator->HasOnTopLevel = it._iterator->SearchLevel == 0 || !_withLowLevel || _topLevelMap.ContainsKey(GetSpatialIndexTopLevelFromCurrentLevel(it._iterator->CurrentPosition));
            }

            // Remembers whether any cell visited on this ring lay in an occupied block, which
            // decides how far FinalizeLevel grows the ring.
            if (!it._iterator->HasAnythingOnSearchLevel)
            {
                it._iterator->HasAnythingOnSearchLevel = it._iterator->HasOnTopLevel;
            }

            if (it._iterator->HasOnTopLevel)
            {
                // The first visit to a cell opens the hash-map iterator and later calls continue
                // it with TryGetNextValue; once the cell is exhausted, control falls through to
                // the move. A key of -1 is never stored by Add, so such cells yield nothing.
                if (!it._iterator->HasEntities)
                {
                    it._iterator->HasEntities = _spatialMap.TryGetFirstValue(GetSpatialIndex(it._iterator->CurrentPosition), out Entity entity, out it._mapIterator);
                    if (it._iterator->HasEntities)
                    {
                        it._iterator->Current = entity;
                        return true;
                    }
                }

                if (it._iterator->HasEntities)
                {
                    it._iterator->HasEntities = _spatialMap.TryGetNextValue(out Entity entity, ref it._mapIterator);
                    if (it._iterator->HasEntities)
                    {
                        it._iterator->Current = entity;
                        return true;
                    }
                }
            }
            // MoveNext takes the map by reference to read the block size and to call
            // GetLowLevelOffset.
            it._iterator->MoveNext(ref this);
            skip = true;
            return true;
        }

        /// <summary>
        /// Works in cell units. The start, end and their cells are divided by _resolution without
        /// the half-map offset, so Diff, Step and the step count are relative. Only
        /// CurrentSpatialPosition includes the offset, because it is the one used for lookups.
        /// </summary>
        public unsafe void BeginTraversLineParallel(float2 lineStart, float2 lineEnd, int threadIndex)
        {
            var traversStart = (int2)math.floor(lineStart / _resolution);
            var traversEnd = (int2)math.floor(lineEnd / _resolution);

            var it = UnsafeUtility.ReadArrayElement<SpatialTraversLineIterator>(_itTraversParallel, threadIndex);
            it.Reset();

            it._iterator->StartSpatialPosition = traversStart;
            it._iterator->EndSpatialPosition = traversEnd;
            it._iterator->StartWorldPosition = lineStart / _resolution;
            it._iterator->EndWorldPosition = lineEnd / _resolution;
            it._iterator->Current = Entity.Null;
            it._iterator->Initialized = true;
            it._iterator->HasEntities = false;

            it._iterator->CurrentSpatialPosition = (int2)math.floor((lineStart + _realMapSizeHalf) / _resolution);
            // Offset is the distance from the start to the first cell boundary on each axis,
            // TDelta is the line length needed to cross one whole cell per axis, and TMax is the
            // length to reach the first boundary. On each axis TMax and TDelta share the sign of
            // cos or sin, so MoveNext compares absolute values. A Step.y of 0 makes TMax.y
            // infinite, so only x advances.
            it._iterator->Diff = it._iterator->EndWorldPosition - it._iterator->StartWorldPosition;
            it._iterator->Step = (int2)math.sign(it._iterator->Diff);
            it._iterator->Offset = new float2(it._iterator->EndWorldPosition.x > it._iterator->StartWorldPosition.x ? math.ceil(it._iterator->StartWorldPosition.x) - it._iterator->StartWorldPosition.x : it._iterator->StartWorldPosition.x - it._iterator->StartSpatialPosition.x,
                it._iterator->EndWorldPosition.y > it._iterator->StartWorldPosition.y ? math.ceil(it._iterator->StartWorldPosition.y) - it._iterator->StartWorldPosition.y : it._iterator->StartWorldPosition.y - it._iterator->StartSpatialPosition.y);
            it._iterator->Angle = math.atan2(-it._iterator->Diff.y, it._iterator->Diff.x);
            it._iterator->AngleSin = math.sin(it._iterator->Angle);
            it._iterator->AngleCos = math.cos(it._iterator->Angle);
            it._iterator->TDelta = new float2(1 / it._iterator->AngleCos, 1 / it._iterator->AngleSin);
            it._iterator->TMax = new float2(it._iterator->Offset.x / it._iterator->AngleCos, it._iterator->Step.y == 0 ? float.PositiveInfinity : it._iterator->Offset.y / it._iterator->AngleSin);
            // This is the number of single-axis steps between the start and end cells.
            // TraversLineParallel stops when CurrentTravers exceeds it, so that many steps plus
            // one cells are visited.
            it._iterator->ManhattanDistance = math.abs((int)math.floor(it._iterator->EndSpatialPosition.x) - (int)math.floor(it._iterator->StartSpatialPosition.x)) + math.abs((int)math.floor(it._iterator->EndSpatialPosition.y) - (int)math.floor(it._iterator->StartSpatialPosition.y));
            it._iterator->CurrentTravers = 0;

            UnsafeUtility.WriteArrayElement(_itTraversParallel, threadIndex, it);
        }

        /// <summary>
        /// The return convention matches Iterate: false after the last cell, true with skip false
        /// for a hit readable through GetCurrentEntityTraversParallel, and true with skip true for
        /// a move.
        /// </summary>
        public unsafe bool TraversLineParallel(out bool skip, int threadIndex)
        {
            var it = UnsafeUtility.ReadArrayElement<SpatialTraversLineIterator>(_itTraversParallel, threadIndex);
            skip = false;
            if (it._iterator->CurrentTravers > it._iterator->ManhattanDistance)
            {
                it._iterator->Reset();
                return false;
            }

            if (!it._iterator->HasEntities)
            {
                it._iterator->HasEntities = _spatialMap.TryGetFirstValue(GetSpatialIndex(it._iterator->CurrentSpatialPosition), out Entity entity, out it._mapIterator);
                if (it._iterator->HasEntities)
                {
                    it._iterator->Current = entity;
                    UnsafeUtility.WriteArrayElement(_itTraversParallel, threadIndex, it);
                    return true;
                }
            }

            if (it._iterator->HasEntities)
            {
                it._iterator->HasEntities = _spatialMap.TryGetNextValue(out Entity entity, ref it._mapIterator);
                if (it._iterator->HasEntities)
                {
                    it._iterator->Current = entity;
                    UnsafeUtility.WriteArrayElement(_itTraversParallel, threadIndex, it);
                    return true;
                }
            }
            // The slot is written back before MoveNext, but the copy's pointer refers to the same
            // state, so the step still lands; the write-back keeps the hash-map iterator.
            UnsafeUtility.WriteArrayElement(_itTraversParallel, threadIndex, it);
            it._iterator->MoveNext();
            skip = true;
            return true;
        }

        /// <summary>
        /// A point is stored as zero-size bounds, so it lands in exactly one cell.
        /// </summary>
        public void Add(float2 worldPos, Entity e)
        {
            this.Add(e, new float4(worldPos, worldPos));
        }

        public void AddParallel(float2 worldPos, Entity e)
        {
            this.AddParallel(e, new float4(worldPos, worldPos));
        }

        /// <summary>
        /// xy is the minimum corner and zw the maximum. Every cell in the inclusive range receives
        /// the entity, cells outside the grid are skipped silently, and bounds with xy above zw on
        /// an axis add nothing. Each cell's corner is rebuilt in world space so that
        /// GetSpatialIndex can map it back to that same cell.
        /// </summary>
        public void Add(Entity e, float4 worldSpaceBounds)
        {
            int2 spatialPositionFirst = this.GetSpatialPosition(worldSpaceBounds.xy);
            int2 spatialPositionSecond = this.GetSpatialPosition(worldSpaceBounds.zw);

            for (float y = spatialPositionFirst.y; y <= spatialPositionSecond.y; ++y)
            {
                for (float x = spatialPositionFirst.x; x <= spatialPositionSecond.x; ++x)
                {
                    float2 pos = new float2(x * _resolution - _realMapSizeHalf, y * _resolution - _realMapSizeHalf);
                    int index = this.GetSpatialIndex(pos);
                    if (index >= 0)
                        _spatialMap.Add(index, e);

                    // TryAdd ignores blocks that are already marked, so a block stays a single key
                    // however many entities touch it.
                    if (_withLowLevel)
                    {
                        int indexTopLevel = this.GetSpatialIndexTopLevel(pos);
                        if (indexTopLevel >= 0)
                            _topLevelMap.TryAdd(indexTopLevel, true);
                    }
                }
            }
        }

        /// <summary>
        /// Parallel writers do not grow their maps, so the capacity set by LazyInitialize, Capacity
        /// or ClearAndResizeJob has to cover every insert.
        /// </summary>
        void AddParallel(Entity e, float4 worldSpaceBounds)
        {
            var spatialPositionFirst = this.GetSpatialPosition(worldSpaceBounds.xy);
            var spatialPositionSecond = this.GetSpatialPosition(worldSpaceBounds.zw);

            for (float y = spatialPositionFirst.y; y <= spatialPositionSecond.y; ++y)
            {
                for (float x = spatialPositionFirst.x; x <= spatialPositionSecond.x; ++x)
                {
                    var pos = new float2(x * _resolution - _realMapSizeHalf, y * _resolution - _realMapSizeHalf);
                    var index = this.GetSpatialIndex(pos);
                    if (index >= 0)
                        _spatialMapParallel.Add(index, e);

                    if (_withLowLevel)
                    {
                        int indexTopLevel = this.GetSpatialIndexTopLevel(pos);
                        if (indexTopLevel >= 0)
                            _topLevelMapParallel.TryAdd(indexTopLevel, true);
                    }
                }
            }
        }

        /// <summary>
        /// The entity count is taken on the calling thread when the job is scheduled, ignoring
        /// query filters. Capacity only ever grows to that count, which is one entry per entity,
        /// while an entity covering several cells needs more entries.
        /// </summary>
        public JobHandle ClearAndCheckCapacityAsync(EntityQuery query, JobHandle inputDeps)
        {
            var job = new ClearAndResizeJob
            {
                queryCount = query.CalculateEntityCountWithoutFiltering(),
                spatialMap = _spatialMap,
                topLevelMap = _topLevelMap,
                withLowLevel = _withLowLevel
            };
            return job.Schedule(inputDeps);
        }

        /// <summary>
        /// Runs immediately rather than as a job, so no scheduled job may still be using the maps.
        /// </summary>
        public void Clear()
        {
            _spatialMap.Clear();
            _topLevelMap.Clear();
        }

        /// <summary>
        /// Example: a 1000-unit map with 20-unit blocks maps (-490, 12) to (10, 512), then to block
        /// (0, 25), giving index 25 * 50 + 0 = 1250; positions off the map give -1.
        /// </summary>
        int GetSpatialIndexTopLevel(float2 position)
        {
            position.x = position.x + _realMapSizeHalf;
            position.y = position.y + _realMapSizeHalf;

            var userPosition = new int2((int)math.floor(position.x / _topLevelResolution),
                (int)math.floor(position.y / _topLevelResolution));

            if (math.any(userPosition >= _mapWidthTopLevel) || math.any(userPosition < 0))
            {
                return -1;
            }
            return math.mad(_mapWidthTopLevel, userPosition.y, userPosition.x);
        }

        /// <summary>
        /// Cell coordinates times the cell size give the distance from the map corner, and adding
        /// 0.01 keeps the floor from dropping a block through rounding; for example, cell 8 with
        /// 5-unit cells and 20-unit blocks gives 40.01 / 20, which is block 2.
        /// </summary>
        int GetSpatialIndexTopLevelFromCurrentLevel(int2 position)
        {
            position *= _resolution;

            position = (int2)math.floor(((float2)position + 0.01f) / _topLevelResolution);

            if (math.any(position >= _mapWidthTopLevel) || math.any(position < 0))
            {
                return -1;
            }
            return math.mad(_mapWidthTopLevel, position.y, position.x);
        }

        /// <summary>
        /// Example: a 1000-unit map with 5-unit cells (200 per side) maps (-490, 12) to cell (2,
        /// 102), giving index 102 * 200 + 2 = 20402.
        /// </summary>
        int GetSpatialIndex(float2 position)
        {
            position.x = position.x + _realMapSizeHalf;
            position.y = position.y + _realMapSizeHalf;

            var userPosition = new int2((int)math.floor(position.x / _resolution),
                (int)math.floor(position.y / _resolution));

            if (math.any(userPosition >= _mapWidth) || math.any(userPosition < 0))
            {
                return -1;
            }
            return math.mad(_mapWidth, userPosition.y, userPosition.x);
        }

        /// <summary>
        /// Takes cell coordinates that already include the half-map offset, as ring searches and
        /// line walks store them.
        /// </summary>
        int GetSpatialIndex(int2 position)
        {
            if (math.any(position >= _mapWidth) || math.any(position < 0))
            {
                return -1;
            }
            return math.mad(_mapWidth, position.y, position.x);
        }

        /// <summary>
        /// Does no range check, so results can be negative or beyond the grid; the index helpers
        /// turn those into -1.
        /// </summary>
        int2 GetSpatialPosition(float2 position)
        {
            position.x = position.x + _realMapSizeHalf;
            position.y = position.y + _realMapSizeHalf;

            return new int2((int)math.floor(position.x / _resolution),
                (int)math.floor(position.y / _resolution));
        }

        /// <summary>
        /// Gives the next coordinate along the edge being walked: one step when the current cell's
        /// block is occupied, otherwise the first cell of the next block. With 4 cells per block, x
        /// = 5 jumps to 8 and x = -3 jumps to 0.
        /// </summary>
        int GetLowLevelOffset(ref SpatialMapIterator it, bool horizontal)
        {
            var current = horizontal ? it.CurrentPosition.x : it.CurrentPosition.y;
            if (it.HasOnTopLevel)
            {
                return current + 1;
            }

            current = (int)(math.floor((float)current / _topLevelResolutionInDetailResolution) + 1) * _topLevelResolutionInDetailResolution;
            return current;
        }

#region Inner Classes
        /// <summary>
        /// The top-level map is cleared only with the coarse layer, because without it nothing is
        /// ever added to that map.
        /// </summary>
        [BurstCompile]
        struct ClearAndResizeJob : IJob
        {
            public NativeParallelMultiHashMap<int, Entity> spatialMap;
            public NativeParallelHashMap<int, bool> topLevelMap;
            public int queryCount;
            public bool withLowLevel;

            public void Execute()
            {
                spatialMap.Clear();
                if (withLowLevel)
                {
                    topLevelMap.Clear();
                }

                if (spatialMap.Capacity < queryCount)
                {
                    spatialMap.Capacity = queryCount;
                }
            }
        }

        /// <summary>
        /// Ring state: BeginPosition and EndPosition are the corners of the square ring SearchLevel
        /// cells out from the centre, Side is the edge being walked, and EndLevel stays true from
        /// FinalizeLevel until the next MoveNext.
        /// </summary>
        internal unsafe struct SpatialMapIterator
        {
            public Entity Current;
            public int2 BeginPosition;
            public int2 CurrentPosition;
            public int2 EndPosition;
            public int SearchLevel;
            public int SearchLevelLimit;
            public bool Initialized;
            public bool HasEntities;
            public bool HasOnTopLevel;
            public bool HasAnythingOnSearchLevel;
            public bool EndLevel;
            public EnumsStorage.OrientationType Side;

            /// <summary>
            /// A ring that touched no occupied block grows by the smallest distance from its
            /// corners to just outside the blocks they lie in, and at least by 1. For example, with
            /// 4 cells per block and corners (5,5) and (9,9), minimum is 3 and maximum is 12, the
            /// distances are 2 and 3, so the level grows by 2 to corners (3,3) and (11,11).
            /// </summary>
            void FinalizeLevel(ref SpatialSearchMap map)
            {
                if (!HasAnythingOnSearchLevel)
                {
                    var minimum = (int2)math.floor(((float2)BeginPosition + 0.01f) / map._topLevelResolutionInDetailResolution) * map._topLevelResolutionInDetailResolution - 1;
                    var maximum = (int2)math.ceil(((float2)EndPosition - 0.01f) / map._topLevelResolutionInDetailResolution) * map._topLevelResolutionInDetailResolution;
                    var minimumDiff = math.abs(BeginPosition - minimum);
                    var maximumDiff = math.abs(maximum - EndPosition);
                    var diff = math.max(1, math.min(minimumDiff.x, math.min(minimumDiff.y, math.min(maximumDiff.x, maximumDiff.y))));
                    SearchLevel += diff;
                    BeginPosition -= diff;
                    EndPosition += diff;
                }
                else
                {
                    SearchLevel += 1;
                    BeginPosition -= 1;
                    EndPosition += 1;
                }

                EndLevel = true;
                CurrentPosition = BeginPosition;
                Side = EnumsStorage.OrientationType.Bottom;
                HasOnTopLevel = false;
                HasAnythingOnSearchLevel = false;
            }

            /// <summary>
            /// Walk order: Bottom row at BeginPosition.y from BeginPosition.x to EndPosition.x,
            /// then Top row at EndPosition.y, then Left and Right columns over the rows strictly
            /// between, so each corner is visited once. Level 1 without skips visits 3 + 3 + 1 + 1
            /// = 8 cells. Level 0 is a single cell and finishes at once.
            /// </summary>
            internal void MoveNext(ref SpatialSearchMap mapReference)
            {
                EndLevel = false;
                var isSideEnded = false;
                if (SearchLevel == 0)
                {
                    this.FinalizeLevel(ref mapReference);
                    return;
                }

                switch (Side)
                {
                    case EnumsStorage.OrientationType.Bottom:
                    case EnumsStorage.OrientationType.Top:
                        CurrentPosition.x = mapReference.GetLowLevelOffset(ref this, true);
                        isSideEnded = CurrentPosition.x > EndPosition.x;
                        break;
                    case EnumsStorage.OrientationType.Left:
                    case EnumsStorage.OrientationType.Right:
                        CurrentPosition.y = mapReference.GetLowLevelOffset(ref this, false);
                        isSideEnded = CurrentPosition.y > EndPosition.y - 1;
                        break;
                }

                // Cleared after the move so that the next IterateProcess rechecks the new cell;
                // the GetLowLevelOffset call above still used the old cell's flag.
                HasOnTopLevel = false;
                if (isSideEnded)
                {
                    switch (Side)
                    {
                        case EnumsStorage.OrientationType.Bottom:
                            CurrentPosition.x = BeginPosition.x;
                            CurrentPosition.y = EndPosition.y;
                            Side = EnumsStorage.OrientationType.Top;
                            break;
                        case EnumsStorage.OrientationType.Top:
                            CurrentPosition.x = BeginPosition.x;
                            CurrentPosition.y = BeginPosition.y + 1;
                            Side = EnumsStorage.OrientationType.Left;
                            break;
                        case EnumsStorage.OrientationType.Left:
                            CurrentPosition.x = EndPosition.x;
                            CurrentPosition.y = BeginPosition.y + 1;
                            Side = EnumsStorage.OrientationType.Right;
                            break;
                        case EnumsStorage.OrientationType.Right:
                            this.FinalizeLevel(ref mapReference);
                            break;
                    }
                }
            }

            /// <summary>
            /// Sets the search back to level 0 with no limit and the Bottom edge, and marks it
            /// uninitialized.
            /// </summary>
            internal void Reset()
            {
                Current = Entity.Null;
                BeginPosition = int2.zero;
                CurrentPosition = int2.zero;
                EndPosition = int2.zero;
                SearchLevel = 0;
                SearchLevelLimit = 0;
                Initialized = false;
                HasEntities = false;
                HasOnTopLevel = false;
                HasAnythingOnSearchLevel = false;
                EndLevel = false;
                Side = EnumsStorage.OrientationType.Bottom;
            }
        }

        /// <summary>
        /// Initialize allocates and zeroes the state that every copy of this wrapper points to;
        /// Dispose frees that state and nulls only this copy's pointer.
        /// </summary>
        public struct SpatialIterator
        {
            [NativeDisableUnsafePtrRestriction]
            internal unsafe SpatialMapIterator* _iterator;
            internal NativeParallelMultiHashMapIterator<int> _mapIterator;

            internal Allocator _allocatorLabel;

            internal unsafe void Initialize(Allocator allocator)
            {
                _allocatorLabel = allocator;
                _iterator = (SpatialMapIterator*)UnsafeUtility.MallocTracked(UnsafeUtility.SizeOf<SpatialMapIterator>(), UnsafeUtility.AlignOf<SpatialMapIterator>(), allocator, 0);
                UnsafeUtility.MemClear(_iterator, UnsafeUtility.SizeOf<SpatialMapIterator>());
                this.Reset();
            }
            /// <summary>
            /// Replaces only the hash-map iterator; the pointed-to search state is left untouched.
            /// </summary>
            internal void Reset()
            {
                _mapIterator = new NativeParallelMultiHashMapIterator<int>();
            }
            internal unsafe void Dispose()
            {
                if (_iterator != null)
                    UnsafeUtility.FreeTracked(_iterator, _allocatorLabel);
                _iterator = null;
            }
        }

        internal unsafe struct SpatialTraversLineMapIterator
        {
            public Entity Current;
            public int2 StartSpatialPosition;
            public int2 EndSpatialPosition;
            public int2 CurrentSpatialPosition;
            public float2 StartWorldPosition;
            public float2 EndWorldPosition;
            public bool Initialized;
            public bool HasEntities;
            public float2 Diff;
            public float2 Offset;
            public float2 TMax;
            public int2 Step;
            public float Angle;
            public float AngleSin;
            public float AngleCos;
            public float2 TDelta;
            public int ManhattanDistance;
            public int CurrentTravers;
            /// <summary>
            /// Advances the axis whose next boundary is nearer along the line. Example: from (0.4,
            /// 0.6) to (2.4, 1.4) in cells, TMax starts at (0.646, -1.077) and TDelta is (1.077,
            /// -2.693), so the steps are x, then y, then x, visiting relative cells (0,0), (1,0),
            /// (1,1) and (2,1).
            /// </summary>
            internal void MoveNext()
            {
                if (math.abs(TMax.x) < math.abs(TMax.y))
                {
                    TMax.x += TDelta.x;
                    CurrentSpatialPosition.x += Step.x;
                }
                else
                {
                    TMax.y += TDelta.y;
                    CurrentSpatialPosition.y += Step.y;
                }
                ++CurrentTravers;
            }

            internal void Reset()
            {
                Current = Entity.Null;
                StartSpatialPosition = int2.zero;
                EndSpatialPosition = int2.zero;
                StartWorldPosition = float2.zero;
                EndWorldPosition = float2.zero;
                Initialized = false;
                HasEntities = false;
                Diff = float2.zero;
                Offset = float2.zero;
                TMax = float2.zero;
                Step = int2.zero;
                Angle = 0;
                AngleSin = 0;
                AngleCos = 0;
                TDelta = float2.zero;
                ManhattanDistance = 0;
                CurrentTravers = 0;
            }
        }

        /// <summary>
        /// Same allocation and ownership rules as SpatialIterator, holding the state of a line walk
        /// instead.
        /// </summary>
        public struct SpatialTraversLineIterator
        {
            [NativeDisableUnsafePtrRestriction]
            internal unsafe SpatialTraversLineMapIterator* _iterator;
            internal NativeParallelMultiHashMapIterator<int> _mapIterator;

            internal Allocator _allocatorLabel;
            internal unsafe void Initialize(Allocator allocator)
            {
                _allocatorLabel = allocator;
                _iterator = (SpatialTraversLineMapIterator*)UnsafeUtility.MallocTracked(UnsafeUtility.SizeOf<SpatialTraversLineMapIterator>(), UnsafeUtility.AlignOf<SpatialTraversLineMapIterator>(), allocator, 0);
                UnsafeUtility.MemClear(_iterator, UnsafeUtility.SizeOf<SpatialTraversLineMapIterator>());
                this.Reset();
            }
            internal void Reset()
            {
                _mapIterator = new NativeParallelMultiHashMapIterator<int>();
            }
            internal unsafe void Dispose()
            {
                if (_iterator != null)
                    UnsafeUtility.FreeTracked(_iterator, _allocatorLabel);
                _iterator = null;
            }
        }
        #endregion
    }
}
