/*
 * Gathers collision results for many items in flat native arrays where each item owns a contiguous
 * run of slots. Prepare sizes and clears the per-item arrays, and ParallelInitializer records each
 * item's slot count. PrepareCollision then schedules a job that turns those counts into start
 * offsets and sizes the slot arrays. ParallelWriter records hard and soft collision bounds per
 * slot and slowdown counts per item, and ParallelReader folds an item's slots into one result.
 * Only Dispose on this struct frees memory; the handle structs hold copies of the inner structs.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Jobs;
using Utility.NativeContainers.MemoryManagement;
using Utility.NativeContainers.UniformContainers;

namespace Utility.NativeContainers
{
    public struct NativeCollisionBuffer : IDisposable
    {
        private OffsetBuffer _offsetBuffer;
        private CollisionBuffer _collisionBuffer;
        
        public NativeCollisionBuffer(
            int capacity,
            Allocator allocator)
        {
            _offsetBuffer = new OffsetBuffer(capacity, allocator);
            _collisionBuffer = new CollisionBuffer(capacity, allocator);
        }

        public void Dispose()
        {
            _offsetBuffer.Dispose();
            _collisionBuffer.Dispose();
        }

        /// <summary>
        /// Call before SetupOffset each round: grows the per-item size, offset and slowdown arrays
        /// to at least capacity and clears them. The slot arrays are sized later, in
        /// PrepareCollision, once the total slot count is known.
        /// </summary>
        public void Prepare(int capacity)
        {
            _offsetBuffer.Prepare(capacity);
            _collisionBuffer.Prepare(capacity);
        }

        /// <summary>
        /// Writers must depend on the returned handle, since slot indices come from the offsets
        /// this job computes and the slot arrays are resized inside it.
        /// </summary>
        public JobHandle PrepareCollision(JobHandle jobHandle)
            => PrepareCollisionBufferJob.Schedule(this, jobHandle);

        public NativeCollisionBuffer.ParallelInitializer AsParallelInitializer()
            => new NativeCollisionBuffer.ParallelInitializer(this);

        public NativeCollisionBuffer.ParallelWriter AsParallelWriter()
            => new NativeCollisionBuffer.ParallelWriter(this);
        
        public NativeCollisionBuffer.ParallelReader AsParallelReader()
            => new NativeCollisionBuffer.ParallelReader(this);
        

        [BurstCompile]
        private struct PrepareCollisionBufferJob : IJob
        {
            [NativeDisableParallelForRestriction]
            private OffsetBuffer _offsetBuffer;
            
            [WriteOnly]
            private CollisionBuffer _collisionBuffer;

            public static JobHandle Schedule(
                NativeCollisionBuffer buffer,
                JobHandle jobHandle)
            {
                var job = new PrepareCollisionBufferJob()
                {
                    _offsetBuffer = buffer._offsetBuffer,
                    _collisionBuffer = buffer._collisionBuffer,
                };
                return job.Schedule(jobHandle);
            }
            
            /// <summary>
            /// Runs single-threaded as an exclusive prefix sum over item sizes, so each item's
            /// slots start right after the previous item's. Sizes [3, 0, 2] give offsets [0, 3, 3]
            /// and a total of 5 slots, which then sizes the slot arrays. Length is the array's
            /// allocated length, so entries past the items set this round are included too.
            /// </summary>
            public void Execute()
            {
                var offset = 0;
                for (int i = 0, n = _offsetBuffer.Length; i < n; i++)
                {
                    _offsetBuffer.SetItemOffset(i, offset);
                    offset += _offsetBuffer.GetItemSize(i);
                }
                
                _collisionBuffer.PrepareCollision(offset);
            }
        }
        
        
        /// <summary>
        /// Per-item slot count and slot start offset, kept in two arrays indexed by item index.
        /// </summary>
        private struct OffsetBuffer : IDisposable
        {
            private Allocator _allocator;
            
            private UnsafeBlockWrapper<int> _count;
            private UnsafeBlockWrapper<int> _offsets;
            
            /// <summary>
            /// Reports the allocated length of the count array, which only grows in Prepare, so it
            /// can exceed the number of items in use.
            /// </summary>
            public int Length => _count.Length;
            
            public OffsetBuffer(
                int capacity,
                Allocator allocator)
            {
                _count = UnsafeBlockWrapper<int>
                    .CreateInternal(capacity, allocator);
                _offsets = UnsafeBlockWrapper<int>
                    .CreateInternal(capacity, allocator);
                _allocator = allocator;
            }
            
            public void Dispose()
            {
                UnsafeBlockWrapper<int>.Destroy(ref _count, _allocator);
                UnsafeBlockWrapper<int>.Destroy(ref _offsets, _allocator);
                _allocator = Allocator.None;
            }

            /// <summary>
            /// Grows each array only when it is shorter than capacity and never shrinks it, so a
            /// smaller round reuses the larger allocation.
            /// </summary>
            public void Prepare(int capacity)
            {
                if (_offsets.Length < capacity)
                {
                    _offsets.Resize(capacity, _allocator, false);
                }
            
                if (_count.Length < capacity)
                {
                    _count.Resize(capacity, _allocator, false);
                }
            
                _offsets.Clear();
                _count.Clear();
            }
            
            public void SetItemSize(int itemIndex, int size)
            {
                _count.Write(itemIndex, size);
            }

            public void SetItemOffset(int itemIndex, int offset)
            {
                _offsets.Write(itemIndex, offset);
            }
            
            public int GetItemSize(int itemIndex)
            {
                return _count.Read(itemIndex);
            }
            
            public int GetItemOffset(int itemIndex)
            {
                return _offsets.Read(itemIndex);
            }
        }


        /// <summary>
        /// Holds per-slot hard and soft bounds as float4, with xy the componentwise minimum and zw
        /// the maximum of the recorded points, plus a per-item slowdown counter. The two slot
        /// arrays are always resized together in PrepareCollision, so they keep the same length.
        /// </summary>
        private struct CollisionBuffer : IDisposable
        {
            private Allocator _allocator;
            
            private UnsafeBlockWrapper<float4> _hardCollisions;
            private UnsafeBlockWrapper<float4> _softCollisions;
            private UnsafeUniformCounter _speedSlowdownCounts;
            
            public CollisionBuffer(
                int capacity,
                Allocator allocator)
            {
                _hardCollisions = UnsafeBlockWrapper<float4>
                    .CreateInternal(capacity, allocator);
                _softCollisions = UnsafeBlockWrapper<float4>
                    .CreateInternal(capacity, allocator);
                _speedSlowdownCounts = UnsafeUniformCounter
                    .CreateInternal(capacity, allocator);
                _allocator = allocator;
            }
            
            public void Dispose()
            {
                UnsafeBlockWrapper<float4>.Destroy(ref _hardCollisions, _allocator);
                UnsafeBlockWrapper<float4>.Destroy(ref _softCollisions, _allocator);
                UnsafeUniformCounter.Destroy(ref _speedSlowdownCounts, _allocator);
                _allocator = Allocator.None;
            }

            /// <summary>
            /// Handles only the per-item counter; the slot arrays depend on the offset total and
            /// are handled in PrepareCollision.
            /// </summary>
            public void Prepare(int capacity)
            {
                if (_speedSlowdownCounts.Length < capacity)
                {
                    _speedSlowdownCounts.Resize(capacity, _allocator, false);
                }
                _speedSlowdownCounts.Clear();
            }

            /// <summary>
            /// Checks only the hard array's length and relies on the soft array matching it. Both
            /// arrays are cleared every round, even when no resize happens.
            /// </summary>
            public void PrepareCollision(int dataCount)
            {
                if (_hardCollisions.Length < dataCount)
                {
                    _hardCollisions.Resize(dataCount, _allocator, false);
                    _softCollisions.Resize(dataCount, _allocator, false);   
                }
                
                _hardCollisions.Clear();
                _softCollisions.Clear();
            }

            /// <summary>
            /// Indexed by item, not by slot, so several writers for the same item add to one
            /// counter.
            /// </summary>
            public void SpeedSlowdown(int itemIndex)
            {
                _speedSlowdownCounts.AtomicIncrement(itemIndex);
            }

            /// <summary>
            /// Widens the slot's box to include the point: a slot holding (0, 0, 2, 3) given (-1,
            /// 5) becomes (-1, 0, 2, 5).
            /// </summary>
            public void HardCollision(int index, float2 collision)
            {
                var collisions = _hardCollisions.Read(index);
                collisions.xy = math.min(collisions.xy, collision);
                collisions.zw = math.max(collisions.zw, collision);
                _hardCollisions.Write(index, collisions);
            }

            public void SoftCollision(int index, float2 collision)
            {
                var collisions = _softCollisions.Read(index);
                collisions.xy = math.min(collisions.xy, collision);
                collisions.zw = math.max(collisions.zw, collision);
                _softCollisions.Write(index, collisions);
            }

            public int GetSpeedSlowdown(int itemIndex)
            {
                return _speedSlowdownCounts.Get(itemIndex);
            }

            public void GetCollision(int index, out float4 hard, out float4 soft)
            {
                hard = _hardCollisions.Read(index);
                soft = _softCollisions.Read(index);
            }
        }

        /// <summary>
        /// Used per item, before PrepareCollision: each item states how many slots it needs, and
        /// the offset job uses these counts.
        /// </summary>
        public struct ParallelInitializer
        {
            [WriteOnly]
            private OffsetBuffer _offsetBuffer;

            public ParallelInitializer(
                NativeCollisionBuffer buffer)
            {
                _offsetBuffer = buffer._offsetBuffer;
            }
            
            public void SetupOffset(int itemIndex, int uniformSize)
            {
                _offsetBuffer.SetItemSize(itemIndex, uniformSize);
            }
        }
        
        /// <summary>
        /// Used after PrepareCollision: maps an item and a point within it to a global slot, and
        /// forwards slowdowns by item index.
        /// </summary>
        public struct ParallelWriter
        {
            [ReadOnly]
            private OffsetBuffer _offsetBuffer;
            
            [WriteOnly]
            private CollisionBuffer _collisionBuffer;

            public ParallelWriter(
                NativeCollisionBuffer buffer)
            {
                _offsetBuffer = buffer._offsetBuffer;
                _collisionBuffer = buffer._collisionBuffer;
            }

            public void SpeedSlowdown(int index)
            {
                _collisionBuffer.SpeedSlowdown(index);
            }
            
            /// <summary>
            /// internalIndex must stay below the size given to SetupOffset for this item, or the
            /// write lands in the next item's slots. Item 1 with offset 3 and internalIndex 1
            /// writes slot 4.
            /// </summary>
            public void HardCollision(int index, int internalIndex, float2 collision)
            {
                var offset = _offsetBuffer.GetItemOffset(index);
                var pointIndex = offset + internalIndex;
                _collisionBuffer.HardCollision(pointIndex, collision);
            }

            public void SoftCollision(int index, int internalIndex, float2 collision)
            {
                var offset = _offsetBuffer.GetItemOffset(index);
                var pointIndex = offset + internalIndex;
                _collisionBuffer.SoftCollision(pointIndex, collision);
            }
        }

        public struct ParallelReader
        {
            [ReadOnly]
            private OffsetBuffer _offsetBuffer;
            
            [ReadOnly]
            private CollisionBuffer _collisionBuffer;
            
            public ParallelReader(
                NativeCollisionBuffer buffer)
            {
                _offsetBuffer = buffer._offsetBuffer;
                _collisionBuffer = buffer._collisionBuffer;
            }
            
            /// <summary>
            /// Merges the item's slots into one hard and one soft box, starting from zero, so the
            /// result always contains the origin. Slots (1, 2, 3, 4) and (-1, 5, 0, 6) give hard
            /// (-1, 0, 3, 6). An item with size zero returns two zero boxes.
            /// </summary>
            public void GetCollision(int index, out float4 hard, out float4 soft, out int speed)
            {
                var count = _offsetBuffer.GetItemSize(index);
                var offset = _offsetBuffer.GetItemOffset(index);
                
                hard = float4.zero;
                soft = float4.zero;

                for (var i = offset; i < offset + count; i++)
                {
                    _collisionBuffer.GetCollision(i, out var hardI, out var softI);
                    
                    hard.xy = math.min(hard.xy, hardI.xy);
                    hard.zw = math.max(hard.zw, hardI.zw);
                    
                    soft.xy = math.min(soft.xy, softI.xy);
                    soft.zw = math.max(soft.zw, softI.zw);
                }

                // The slowdown count is read per item, independent of how many slots the item
                // owns.
                speed = _collisionBuffer.GetSpeedSlowdown(index);
            }
        }
    }
}
