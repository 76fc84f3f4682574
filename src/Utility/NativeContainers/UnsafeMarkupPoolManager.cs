using System.Threading;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using Utility.NativeContainers.MemoryManagement;

namespace Utility.NativeContainers
{
    /// <summary>
    /// One int block per key (a uniform cell or an item), resized in batches. Jobs post
    /// requests in parallel (grow, shrink, release; at most one of each kind counts per key and
    /// batch, the largest grow and the smallest shrink win), and the playback methods apply them
    /// in the order the caller schedules: pool changes (none here: each block is its own
    /// allocation), grows, and shrinks with releases (after the jobs that still read a released
    /// block). A grow or shrink keeps the block's leading contents; a released key has an empty
    /// block.
    /// ClearRequests drops the requests of the batch. Copies share one state, so the manager can
    /// be passed into jobs by value.
    /// </summary>
    public unsafe struct UnsafeMarkupPoolManager
    {
        private const int NoRequest = -1;
        private const int BatchSize = 64;

        [NativeDisableUnsafePtrRestriction] private PoolData* _data;

        internal struct PoolData
        {
            public Allocator Allocator;
            public int Length;
            public int** Blocks;
            public int* Capacities;

            public int* ExceedRequests;
            public int* ReduceRequests;
            public int* ReleaseRequests;

            public int* ExceedKeys;
            public int* ReduceKeys;
            public int* ReleaseKeys;
            public int ExceedCount;
            public int ReduceCount;
            public int ReleaseCount;
        }

        public static UnsafeMarkupPoolManager Create(int length, Allocator allocator)
        {
            var data = (PoolData*)UnsafeUtility.Malloc(sizeof(PoolData), UnsafeUtility.AlignOf<PoolData>(), allocator);
            UnsafeUtility.MemClear(data, sizeof(PoolData));
            data->Allocator = allocator;
            var manager = new UnsafeMarkupPoolManager { _data = data };
            manager.Resize(length);
            return manager;
        }

        public static void Destroy(ref UnsafeMarkupPoolManager manager)
        {
            var data = manager._data;
            if (data == null)
            {
                return;
            }
            for (var i = 0; i < data->Length; i++)
            {
                FreeBlock(data, i);
            }
            FreeArrays(data);
            UnsafeUtility.Free(data, data->Allocator);
            manager._data = null;
        }

        /// <summary>
        /// Makes room for more keys; existing blocks and pending requests stay.
        /// </summary>
        public void Resize(int length)
        {
            var data = _data;
            if (length <= data->Length)
            {
                return;
            }
            var oldLength = data->Length;
            var allocator = data->Allocator;
            data->Blocks = (int**)Grow(data->Blocks, sizeof(int*), oldLength, length, 0, allocator);
            data->Capacities = (int*)Grow(data->Capacities, sizeof(int), oldLength, length, 0, allocator);
            data->ExceedRequests = (int*)Grow(data->ExceedRequests, sizeof(int), oldLength, length, 0xFF, allocator);
            data->ReduceRequests = (int*)Grow(data->ReduceRequests, sizeof(int), oldLength, length, 0xFF, allocator);
            data->ReleaseRequests = (int*)Grow(data->ReleaseRequests, sizeof(int), oldLength, length, 0xFF, allocator);
            data->ExceedKeys = (int*)Grow(data->ExceedKeys, sizeof(int), oldLength, length, 0, allocator);
            data->ReduceKeys = (int*)Grow(data->ReduceKeys, sizeof(int), oldLength, length, 0, allocator);
            data->ReleaseKeys = (int*)Grow(data->ReleaseKeys, sizeof(int), oldLength, length, 0, allocator);
            data->Length = length;
        }

        /// <summary>
        /// The block of a key; its length is the block's capacity, 0 when the key has none.
        /// </summary>
        public UnsafeMarkupWrapper<int> GetMarkupBlock(int key)
        {
            var capacity = _data->Capacities[key];
            if (capacity <= 0)
            {
                return default;
            }
            var block = new UnsafeBlock(MemoryTypeHandle.GetTypeHandle<int>(), capacity, _data->Blocks[key]);
            return new UnsafeMarkupWrapper<int>(block, new MemoryMarkup(0, capacity));
        }

        /// <summary>
        /// Gives the key a block of exactly count ints at once (none for 0): the callers read the
        /// block's length as the number of requests written to it. The old contents are not kept.
        /// Safe from parallel jobs as long as each key is resized by one thread.
        /// </summary>
        public void AtomicResizeBlock(int key, int count)
        {
            if (_data->Capacities[key] == count)
            {
                return;
            }
            FreeBlock(_data, key);
            if (count > 0)
            {
                AllocateBlock(_data, key, count);
            }
        }

        public void AtomicAddExceedResizeRequest(int key, int capacity)
        {
            if (AtomicSetRequest(_data->ExceedRequests, key, capacity, true))
            {
                _data->ExceedKeys[Interlocked.Increment(ref _data->ExceedCount) - 1] = key;
            }
        }

        public void AtomicAddReduceResizeRequest(int key, int capacity)
        {
            if (AtomicSetRequest(_data->ReduceRequests, key, capacity, false))
            {
                _data->ReduceKeys[Interlocked.Increment(ref _data->ReduceCount) - 1] = key;
            }
        }

        public void AtomicAddReleaseRequest(int key)
        {
            if (Interlocked.CompareExchange(ref _data->ReleaseRequests[key], 0, NoRequest) == NoRequest)
            {
                _data->ReleaseKeys[Interlocked.Increment(ref _data->ReleaseCount) - 1] = key;
            }
        }

        public JobHandle PlaybackPoolChanges(JobHandle dependency)
        {
            return dependency;
        }

        public JobHandle PlaybackExceedResize(JobHandle dependency)
        {
            return new PlaybackRequestsJob { _data = _data, _grow = true }.ScheduleBatch(_data->Length, BatchSize, dependency);
        }

        public JobHandle PlaybackReduceResize(JobHandle dependency)
        {
            dependency = new PlaybackReleaseJob { _data = _data }.ScheduleBatch(_data->Length, BatchSize, dependency);
            return new PlaybackRequestsJob { _data = _data, _grow = false }.ScheduleBatch(_data->Length, BatchSize, dependency);
        }

        public void ClearRequests()
        {
            var data = _data;
            for (var i = 0; i < data->ExceedCount; i++)
                data->ExceedRequests[data->ExceedKeys[i]] = NoRequest;
            for (var i = 0; i < data->ReduceCount; i++)
                data->ReduceRequests[data->ReduceKeys[i]] = NoRequest;
            for (var i = 0; i < data->ReleaseCount; i++)
                data->ReleaseRequests[data->ReleaseKeys[i]] = NoRequest;
            data->ExceedCount = 0;
            data->ReduceCount = 0;
            data->ReleaseCount = 0;
        }

        /// <summary>
        /// Applies the release requests: the blocks of the listed keys are freed.
        /// </summary>
        [BurstCompile]
        public struct PlaybackReleaseJob : IJobParallelForBatch
        {
            [NativeDisableUnsafePtrRestriction] internal PoolData* _data;

            public void Execute(int startIndex, int count)
            {
                var end = math.min(startIndex + count, _data->ReleaseCount);
                for (var i = startIndex; i < end; i++)
                {
                    FreeBlock(_data, _data->ReleaseKeys[i]);
                }
            }
        }

        /// <summary>
        /// Applies the grow (or shrink) requests: each listed key gets a block of the requested
        /// capacity holding the leading contents of its old block.
        /// </summary>
        [BurstCompile]
        public struct PlaybackRequestsJob : IJobParallelForBatch
        {
            [NativeDisableUnsafePtrRestriction] internal PoolData* _data;
            internal bool _grow;

            public void Execute(int startIndex, int count)
            {
                var requestCount = _grow ? _data->ExceedCount : _data->ReduceCount;
                var keys = _grow ? _data->ExceedKeys : _data->ReduceKeys;
                var requests = _grow ? _data->ExceedRequests : _data->ReduceRequests;
                var end = math.min(startIndex + count, requestCount);
                for (var i = startIndex; i < end; i++)
                {
                    var key = keys[i];
                    var capacity = requests[key];
                    var oldCapacity = _data->Capacities[key];
                    if (_grow ? capacity <= oldCapacity : capacity >= oldCapacity)
                    {
                        continue;
                    }
                    var oldBlock = _data->Blocks[key];
                    AllocateBlock(_data, key, capacity);
                    if (oldBlock != null)
                    {
                        UnsafeUtility.MemCpy(_data->Blocks[key], oldBlock, math.min(capacity, oldCapacity) * sizeof(int));
                        UnsafeUtility.Free(oldBlock, _data->Allocator);
                    }
                }
            }
        }

        /// <summary>
        /// Records a request for a key; true when the key had none of this kind yet. A later
        /// request for the same key keeps the larger (grow) or smaller (shrink) capacity.
        /// </summary>
        private static bool AtomicSetRequest(int* requests, int key, int capacity, bool keepLarger)
        {
            while (true)
            {
                var current = requests[key];
                if (current != NoRequest && (keepLarger ? current >= capacity : current <= capacity))
                {
                    return false;
                }
                if (Interlocked.CompareExchange(ref requests[key], capacity, current) == current)
                {
                    return current == NoRequest;
                }
            }
        }

        private static void AllocateBlock(PoolData* data, int key, int capacity)
        {
            var block = (int*)UnsafeUtility.Malloc(capacity * sizeof(int), UnsafeUtility.AlignOf<int>(), data->Allocator);
            UnsafeUtility.MemClear(block, capacity * sizeof(int));
            data->Blocks[key] = block;
            data->Capacities[key] = capacity;
        }

        private static void FreeBlock(PoolData* data, int key)
        {
            if (data->Blocks[key] != null)
            {
                UnsafeUtility.Free(data->Blocks[key], data->Allocator);
            }
            data->Blocks[key] = null;
            data->Capacities[key] = 0;
        }

        private static void* Grow(void* oldArray, int elementSize, int oldLength, int newLength, byte fill,
            Allocator allocator)
        {
            var newArray = UnsafeUtility.Malloc((long)elementSize * newLength, 16, allocator);
            UnsafeUtility.MemSet(newArray, fill, (long)elementSize * newLength);
            if (oldArray != null)
            {
                UnsafeUtility.MemCpy(newArray, oldArray, (long)elementSize * oldLength);
                UnsafeUtility.Free(oldArray, allocator);
            }
            return newArray;
        }

        private static void FreeArrays(PoolData* data)
        {
            var allocator = data->Allocator;
            UnsafeUtility.Free(data->Blocks, allocator);
            UnsafeUtility.Free(data->Capacities, allocator);
            UnsafeUtility.Free(data->ExceedRequests, allocator);
            UnsafeUtility.Free(data->ReduceRequests, allocator);
            UnsafeUtility.Free(data->ReleaseRequests, allocator);
            UnsafeUtility.Free(data->ExceedKeys, allocator);
            UnsafeUtility.Free(data->ReduceKeys, allocator);
            UnsafeUtility.Free(data->ReleaseKeys, allocator);
        }
    }
}
