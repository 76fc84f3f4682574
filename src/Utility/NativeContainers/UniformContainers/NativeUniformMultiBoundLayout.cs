/*
 * Maintains a spatial index that places items with rectangular bounds onto the cells of a uniform
 * grid, so that each cell keeps a list of the items overlapping it and each item records which
 * slot it holds in every cell it covers. Producers queue Add, Update and Remove requests and
 * per-cell add and remove counts through UpdateParallelBuffer. PlaybackChanges then chains jobs
 * that size each changed cell, apply the requests to per-item state and per-cell buffers, compact
 * each changed cell's list, and clear the queues. The counts filed while queuing must match the
 * cells touched during playback, because the sizing and compaction passes rely on them. Per-item
 * arrays are indexed by item index and grow through Resize, while per-cell storage is sized once
 * from the space's Length.
 */
using System;
using Attributes;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using Utility.Jobs;
using Utility.NativeContainers.MemoryManagement;
using Utility.Uniform;

namespace Utility.NativeContainers.UniformContainers
{
    [NativeContainer]
    [NativeContainerIsReadOnly]
    public struct NativeUniformMultiBoundLayout : IDisposable
    {
        /// <summary>
        /// Kind of change that a queued request applies during PlaybackUpdateItemBoundJob.
        /// </summary>
        public enum UpdateBoundType : byte
        {
            Add,
            Update,
            Remove
        }

        /// <summary>
        /// One queued change for an item. UniformBound holds inclusive cell coordinates as min x,
        /// min y, max x, max y, as GetUniformBoundSize shows by multiplying (z - x + 1) by (w - y +
        /// 1). Remove requests carry -1 in every WorldBound component because playback does not
        /// read it for removals.
        /// </summary>
        public readonly struct UpdateBoundRequest
        {
            public readonly int          ItemIndex;
            public readonly UpdateBoundType UpdateType;
            public readonly int4         UniformBound;
            public readonly float4       WorldBound;

            public UpdateBoundRequest(int itemIndex, UpdateBoundType updateType, int4 uniformBound, float4 worldBound)
            {
                ItemIndex    = itemIndex;
                UpdateType   = updateType;
                UniformBound = uniformBound;
                WorldBound   = worldBound;
            }
        }

        /// <summary>
        /// Handle for parallel producer jobs, built from the layout's storage fields. It only
        /// queues work: it pushes requests, files resize or release requests on the item slot map,
        /// and atomically bumps per-cell add and remove counters. The grid's item lists do not
        /// change until PlaybackChanges runs.
        /// </summary>
        [NativeContainerIsAtomicWriteOnly]
        public struct UpdateParallelBuffer
        {
            private readonly UniformSpace                                _uniformSpace;
            private UnsafeBlockWrapper<float4>                           _itemsBound;
            private UnsafeBlockWrapper<bool>                             _itemsBoundFlag;
            private UnsafeBlockWrapper<int4>                             _itemUniformBound;
            private UnsafeStack<UpdateBoundRequest>                      _updateBoundRequests;
            private UnsafeMarkupPoolManager                              _itemToUniformMap;
            private UnsafeUniformCounter _addCounter;
            private UnsafeUniformCounter _removeCounter;

            internal UpdateParallelBuffer(NativeUniformMultiBoundLayout layout)
            {
                _uniformSpace        = layout._uniformSpace;
                _itemsBound          = layout._itemsBound;
                _itemsBoundFlag      = layout._itemsBoundFlag;
                _itemUniformBound    = layout._itemUniformBound;
                _updateBoundRequests = layout._updateBoundRequests;
                _itemToUniformMap    = layout._itemToUniformMap;
                _addCounter          = layout._addCounter;
                _removeCounter       = layout._removeCounter;
            }

            /// <summary>
            /// Reads an item's stored bound. Both out values are default when the flag is unset, so
            /// callers check the return value before using them. The values reflect the last
            /// playback, not requests that are still queued.
            /// </summary>
            public bool HasBound(int itemIndex, out int4 cachedUniform, out float4 cachedWorld)
            {
                bool hasBound = _itemsBoundFlag.Read(itemIndex);
                cachedWorld   = hasBound ? _itemsBound.Read(itemIndex) : default;
                cachedUniform = hasBound ? _itemUniformBound.Read(itemIndex) : default;
                return hasBound;
            }

            /// <summary>
            /// Clamps the world bound before converting it, so the stored world bound and the cell
            /// range come from the same value. It then queues an Add request and increments the add
            /// counter of every covered cell. capacity sizes the item's slot block and needs to be
            /// at least the bound's cell count, because SetUniformItemLink writes at offsets up to
            /// that count minus one. Example: cells (2,3) to (4,5) cover 3 by 3 = 9 cells, so
            /// capacity must be 9 or more.
            /// </summary>
            public void  Add(int itemIndex, int capacity, float4 worldBound)
            {
                worldBound           = _uniformSpace.Clamp(worldBound);
                _itemToUniformMap.AtomicAddExceedResizeRequest(itemIndex, capacity);
                int4 uniformBound      = _uniformSpace.WorldToLocalBound(worldBound);
                _updateBoundRequests.AtomicPush(new UpdateBoundRequest(itemIndex, UpdateBoundType.Add, uniformBound, worldBound));

                UniformSpaceIterator iterator = new UniformSpaceIterator(uniformBound);
                while (iterator.Next(out int2 localPosition))
                {
                    PushBufferAdd(localPosition);
                }
            }

            /// <summary>
            /// Builds an Add request without pushing it or counting cells. The caller pushes it
            /// through PushRequests and calls AddBuffer once per covered cell; only the slot block
            /// resize request is filed here.
            /// </summary>
            public UpdateBoundRequest AddRequest(int itemIndex, int capacity, int4 uniform, float4 world)
            {
                _itemToUniformMap.AtomicAddExceedResizeRequest(itemIndex, capacity);
                return new UpdateBoundRequest(itemIndex, UpdateBoundType.Add, uniform, world);
            }

            /// <summary>
            /// Builds an Update request that carries the new bounds. Playback reads the old cell
            /// range from stored state, so the caller counts removals for the old cells and
            /// additions for the new ones through RemoveBuffer and AddBuffer.
            /// </summary>
            public UpdateBoundRequest UpdateRequest(int itemIndex, int4 currentUniform, float4 currentWorld)
            {
                return new UpdateBoundRequest(itemIndex, UpdateBoundType.Update, currentUniform, currentWorld);
            }

            /// <summary>
            /// Builds a Remove request for the item's current cell range. Counting the removed
            /// cells through RemoveBuffer is left to the caller.
            /// </summary>
            public UpdateBoundRequest RemoveRequest(int itemIndex, int4 uniform)
            {
                return new UpdateBoundRequest(itemIndex, UpdateBoundType.Remove, uniform, -1);
            }

            /// <summary>
            /// Counts one pending addition for a cell. Each pending change needs to be counted
            /// once, because the size pass grows cell storage and the change job rewrites lists
            /// from these totals.
            /// </summary>
            public void AddBuffer(int uniformIndex)
            {
                _addCounter.AtomicIncrement(uniformIndex);
            }

            public void RemoveBuffer(int uniformIndex)
            {
                _removeCounter.AtomicIncrement(uniformIndex);
            }

            /// <summary>
            /// Pushes a batch of prebuilt requests with a single atomic push.
            /// </summary>
            public void PushRequests(NativeArray<UpdateBoundRequest> requests)
            {
                _updateBoundRequests.AtomicPush(requests);
            }

            /// <summary>
            /// Removes an item using its stored state: it returns the stored world bound, queues a
            /// Remove request with the stored cell range, files a release request for the item's
            /// slot block and increments the remove counter of every covered cell. The item needs a
            /// bound from an earlier playback, because queued Add requests are not visible here.
            /// </summary>
            public void Remove2(int itemIndex, out float4 worldBound)
            {
                worldBound = _itemsBound.Read(itemIndex);
                int4 uniformBound       = _itemUniformBound.Read(itemIndex);
                _updateBoundRequests.AtomicPush(new UpdateBoundRequest(itemIndex, UpdateBoundType.Remove, uniformBound, -1));
                _itemToUniformMap.AtomicAddReleaseRequest(itemIndex);
                
                UniformSpaceIterator iterator = new UniformSpaceIterator(uniformBound);
                while (iterator.Next(out int2 localPosition))
                {
                    PushBufferRemove(localPosition);
                }
            }
            
            /// <summary>
            /// Converts a cell position to its linear index in the space before counting, so the
            /// counters are indexed the same way as the per-cell storage.
            /// </summary>
            private void PushBufferAdd(int2 uniformPosition)
            {
                int uniformIndex = _uniformSpace.LocalToIndex(uniformPosition);
                _addCounter.AtomicIncrement(uniformIndex);
            }

            private void PushBufferRemove(int2 uniformPosition)
            {
                int uniformIndex = _uniformSpace.LocalToIndex(uniformPosition);
                _removeCounter.AtomicIncrement(uniformIndex);
            }
        }

        /// <summary>
        /// Lets callers do the per-cell sizing step themselves when PlaybackChanges is called with
        /// internalSizeResolve set to false. Unlike PlaybackMultiUniformSizeJob, it does not push
        /// the cell onto the resolve stack, so changed cells have to be handed over through
        /// PushResolveIndexes or the change job never visits them.
        /// </summary>
        public struct ResolveSizeHandle
        {
            private UnsafeStack<int>         _resolveUniformStack;
            private UnsafeUniformBuffer      _uniformBuffer;
            private UnsafeUniformCounter _addCounter;
            private UnsafeUniformCounter _removeCounter;
            private UnsafeUniformCounter _uniformItemCounter;
            private UnsafeMarkupPoolManager  _uniformToItemMap;
            
            public ResolveSizeHandle(NativeUniformMultiBoundLayout layout)
            {
                _resolveUniformStack = layout._resolveUniformStack;
                _uniformBuffer       = layout._uniformBuffer;
                _addCounter          = layout._addCounter;
                _removeCounter       = layout._removeCounter;
                _uniformItemCounter  = layout._uniformItemCounter;
                _uniformToItemMap    = layout._uniformToItemMap;
            }

            /// <summary>
            /// Sizes a cell's add and remove buffers from its counters and files a resize request
            /// for the cell's item list. It returns true when the cell has pending changes, which
            /// marks the cell for PushResolveIndexes.
            /// </summary>
            public bool Resolve(int uniformIndex)
            {
                int addCount    = _addCounter.Get(uniformIndex);
                int removeCount = _removeCounter.Get(uniformIndex);

                _uniformBuffer.AtomicAddResize(uniformIndex, addCount);
                _uniformBuffer.AtomicRemoveResize(uniformIndex, removeCount);

                if (addCount <= 0 && removeCount <= 0)
                {
                    return false;
                }

                int uniformItemCount    = _uniformItemCounter.Get(uniformIndex);
                int newUniformItemCount = uniformItemCount + addCount - removeCount;
                // Releases the list only when the cell held items before, so a cell that was
                // already empty does not file a release.
                if (newUniformItemCount == 0)
                {
                    if (uniformItemCount > 0)
                    {
                        _uniformToItemMap.AtomicAddReleaseRequest(uniformIndex);   
                    }
                }
                else if (newUniformItemCount > uniformItemCount)
                {
                    // Growth rounds up to a power of two: 3 items plus 2 added gives 5, so the
                    // requested capacity is ceilpow2(5) = 8.
                    int newCapacity = math.ceilpow2(newUniformItemCount);
                    _uniformToItemMap.AtomicAddExceedResizeRequest(uniformIndex, newCapacity);
                }
                else if (newUniformItemCount < uniformItemCount)
                {
                    int newCapacity = math.ceilpow2(newUniformItemCount);
                    int oldCapacity = math.ceilpow2(uniformItemCount);
                    // Shrinking is requested only when the power-of-two capacity drops by more
                    // than 2. Example: going from 5 to 3 items gives 8 - 4 = 4, so the list
                    // shrinks to 4. Going from 3 to 2 gives 4 - 2 = 2, so nothing is filed.
                    if (oldCapacity - newCapacity > 2)
                    {
                        _uniformToItemMap.AtomicAddReduceResizeRequest(uniformIndex, newCapacity);
                    }
                }
                return true;
            }
            
            /// <summary>
            /// Pushes count entries from items, the cells for which Resolve returned true, onto the
            /// stack that PlaybackUniformChangeJob iterates. A count of zero pushes nothing.
            /// </summary>
            public void PushResolveIndexes(UnsafeMarkupWrapper<int> items, int count)
            {
                if (count > 0)
                {
                    _resolveUniformStack.AtomicPush(items, count);
                }
            }
        }

        /// <summary>
        /// Default sizing pass, run over every cell of the space in batches of 32. It repeats
        /// Resolve's logic and also pushes each changed cell onto the resolve stack, which is the
        /// work list for PlaybackUniformChangeJob.
        /// </summary>
        [BurstCompile]
        private struct PlaybackMultiUniformSizeJob : IJobParallelFor
        {
            private UnsafeStack<int>           _resolveUniformStack;
            private UnsafeUniformBuffer        _uniformBuffer;
            private UnsafeUniformCounter       _addCounter;
            private UnsafeUniformCounter       _removeCounter;
            private UnsafeUniformCounter   _uniformItemCounter;
            private UnsafeMarkupPoolManager    _uniformToItemMap;
            
            public static JobHandle ScheduleParallel(NativeUniformMultiBoundLayout layout, JobHandle jobHandle)
            {
                return new PlaybackMultiUniformSizeJob
                {
                    _resolveUniformStack = layout._resolveUniformStack,
                    _uniformBuffer       = layout._uniformBuffer,
                    _addCounter          = layout._addCounter,
                    _removeCounter       = layout._removeCounter,
                    _uniformItemCounter  = layout._uniformItemCounter,
                    _uniformToItemMap    = layout._uniformToItemMap,
                }.Schedule(layout._uniformSpace.Length, 32, jobHandle);
            }
            
            public void Execute(int uniformIndex)
            {
                int addCount    = _addCounter.Get(uniformIndex);
                int removeCount = _removeCounter.Get(uniformIndex);

                _uniformBuffer.AtomicAddResize(uniformIndex, addCount);
                _uniformBuffer.AtomicRemoveResize(uniformIndex, removeCount);

                if (addCount <= 0 && removeCount <= 0)
                {
                    return;
                }
                
                // Only cells with pending changes enter the work list, so the change job and its
                // counter reset skip untouched cells.
                _resolveUniformStack.AtomicPush(uniformIndex);

                int uniformItemCount    = _uniformItemCounter.Get(uniformIndex);
                int newUniformItemCount = uniformItemCount + addCount - removeCount;
                if (newUniformItemCount == 0)
                {
                    if (uniformItemCount > 0)
                    {
                        _uniformToItemMap.AtomicAddReleaseRequest(uniformIndex);   
                    }
                    return;
                }
                if (newUniformItemCount > uniformItemCount)
                {
                    int newCapacity = math.ceilpow2(newUniformItemCount);
                    _uniformToItemMap.AtomicAddExceedResizeRequest(uniformIndex, newCapacity);                    
                }
                else if (newUniformItemCount < uniformItemCount)
                {
                    int newCapacity = math.ceilpow2(newUniformItemCount);
                    int oldCapacity = math.ceilpow2(uniformItemCount);
                    if (oldCapacity - newCapacity > 2)
                    {
                        _uniformToItemMap.AtomicAddReduceResizeRequest(uniformIndex, newCapacity);
                    }
                }
            }
        }
        
        /// <summary>
        /// Applies the queued requests in parallel batches of 32, updating per-item bounds and
        /// filling each cell's add and remove buffers. Add buffers receive item indices. Remove
        /// buffers receive the slot the item holds in the cell's list, read from the item's slot
        /// block, so the change job can overwrite those slots directly.
        /// </summary>
        [BurstCompile]
        private struct PlaybackUpdateItemBoundJob : IJobParallelForStack<UpdateBoundRequest>
        {
            private UniformSpace                        _uniformSpace;
            private UnsafeBlockWrapper<float4>          _itemsBound;
            private UnsafeBlockWrapper<bool>            _itemsBoundFlag;
            private UnsafeBlockWrapper<int4>            _itemUniformBound;
            private UnsafeMarkupPoolManager             _itemToUniformMap;
            private UnsafeUniformBuffer                 _uniformBuffer;

            public static JobHandle ScheduleParallel(NativeUniformMultiBoundLayout layout, JobHandle jobHandle)
            {
                return new PlaybackUpdateItemBoundJob
                {
                    _uniformSpace     = layout._uniformSpace,
                    _itemsBound       = layout._itemsBound,
                    _itemsBoundFlag   = layout._itemsBoundFlag,
                    _itemUniformBound = layout._itemUniformBound,
                    _itemToUniformMap = layout._itemToUniformMap,
                    _uniformBuffer    = layout._uniformBuffer,
                }.ScheduleParallel(layout._updateBoundRequests.ToReader(), 32, jobHandle);
            }
            
            /// <summary>
            /// jobIndex and itemIndex are indices of the stack iteration; the item being changed
            /// comes from request.ItemIndex.
            /// </summary>
            public void Execute(int jobIndex, int itemIndex, UpdateBoundRequest request)
            {
                switch (request.UpdateType)
                {
                    case UpdateBoundType.Add:
                        AddItemBound(request.ItemIndex, request.UniformBound, request.WorldBound);
                        break;
                    case UpdateBoundType.Update:
                        // The old range comes from stored state rather than from the request, so
                        // it has to be the bound that the item's slots were written with.
                        int4 removeBound = _itemUniformBound.Read(request.ItemIndex);
                        UpdateItemBound(request.ItemIndex, request.UniformBound, request.WorldBound, removeBound);
                        break;
                    case UpdateBoundType.Remove:
                        RemoveItemBound(request.ItemIndex, request.UniformBound);
                        break;
                }
            }

            /// <summary>
            /// Writes the item index into the add buffer of every covered cell and records the
            /// bound. The item's slot block is filled later by SetUniformItemLink.
            /// </summary>
            private void AddItemBound(int itemIndex, int4 addBound, float4 worldBound)
            {
                UniformSpaceIterator iterator = new UniformSpaceIterator(addBound);
                while (iterator.Next(out int2 uniformPosition))
                {
                    int uniformIndex = _uniformSpace.LocalToIndex(uniformPosition);
                    _uniformBuffer.AtomicAdd(uniformIndex, itemIndex);
                }

                _itemsBound.Write(itemIndex, worldBound);
                _itemsBoundFlag.Write(itemIndex, true);
                _itemUniformBound.Write(itemIndex, addBound);
            }

            /// <summary>
            /// Removes the item from every cell of the old range and adds it to every cell of the
            /// new range, even where the ranges overlap, so a shared cell sees one removal and one
            /// addition. The flag stays set. The stored uniform bound is replaced with the new one,
            /// which SetUniformItemLink later uses to place slots for the new range.
            /// </summary>
            private void UpdateItemBound(int itemIndex, int4 addBound, float4 worldBound, int4 removeBound)
            {
                UnsafeMarkupWrapper<int> uniformsMap = _itemToUniformMap.GetMarkupBlock(itemIndex);
                UniformBound addUniformBound = new UniformBound(addBound);
                UniformBound removeUniformBound = new UniformBound(removeBound);
                UniformSpaceIterator iterator = new UniformSpaceIterator(removeUniformBound);
                
                while (iterator.Next(out int2 uniformPosition))
                {
                    int uniformIndex       = _uniformSpace.LocalToIndex(uniformPosition);
                    // The slot for each cell is stored at that cell's row-major offset inside the
                    // old bound.
                    int mapIndex           = GetInternalBoundIndex(removeBound, uniformPosition);
                    int uniformItemMapping = uniformsMap.Read(mapIndex);
                    _uniformBuffer.AtomicRemove(uniformIndex, uniformItemMapping);
                }

                iterator = new UniformSpaceIterator(addUniformBound);
                while (iterator.Next(out int2 uniformPosition))
                {
                    int uniformIndex = _uniformSpace.LocalToIndex(uniformPosition);
                    _uniformBuffer.AtomicAdd(uniformIndex, itemIndex);
                }

                _itemsBound.Write(itemIndex, worldBound);
                _itemUniformBound.Write(itemIndex, addBound);
            }

            /// <summary>
            /// Drops the item from each covered cell by its slot, then clears the flag and writes
            /// -1 to every component of the stored range.
            /// </summary>
            private void RemoveItemBound(int itemIndex, int4 removeBound)
            {
                UnsafeMarkupWrapper<int> uniformsMap = _itemToUniformMap.GetMarkupBlock(itemIndex);
                UniformSpaceIterator iterator = new UniformSpaceIterator(removeBound);
                while (iterator.Next(out int2 uniformPosition))
                {
                    int uniformIndex       = _uniformSpace.LocalToIndex(uniformPosition);
                    int mapIndex           = GetInternalBoundIndex(removeBound, uniformPosition);
                    int uniformItemMapping = uniformsMap.Read(mapIndex);
                    _uniformBuffer.AtomicRemove(uniformIndex, uniformItemMapping);
                }

                _itemsBoundFlag.Write(itemIndex, false);
                _itemUniformBound.Write(itemIndex, -1);
            }
        }

        /// <summary>
        /// Second half of playback, run in batches of 16 for each cell on the resolve stack. It
        /// consumes the cell's add and remove buffers and rewrites the cell's item list so that it
        /// stays contiguous from slot 0 to the new count minus one. It records each added or moved
        /// item's slot in that item's slot block and resets the cell's counters so the next round
        /// starts at zero.
        /// </summary>
        [BurstCompile]
        private struct PlaybackUniformChangeJob : IJobParallelForStack<int>
        {
            private UniformSpace                        _uniformSpace;
            private UnsafeUniformCounter            _addCounter;
            private UnsafeUniformCounter            _removeCounter;
            private UnsafeUniformCounter        _uniformItemCounter;
            private UnsafeBlockWrapper<int4>            _itemUniformBound;
            private UnsafeMarkupPoolManager             _itemToUniformMap;
            private UnsafeMarkupPoolManager             _uniformToItemMap;
            private UnsafeUniformBuffer                 _uniformBuffer;
            
            public static JobHandle Schedule(NativeUniformMultiBoundLayout layout, JobHandle jobHandle)
            {
                return new PlaybackUniformChangeJob()
                {
                    _uniformSpace       = layout._uniformSpace,
                    _addCounter         = layout._addCounter,
                    _removeCounter      = layout._removeCounter,
                    _uniformItemCounter = layout._uniformItemCounter,
                    _itemUniformBound   = layout._itemUniformBound,
                    _itemToUniformMap   = layout._itemToUniformMap,
                    _uniformToItemMap   = layout._uniformToItemMap,
                    _uniformBuffer      = layout._uniformBuffer,
                }.ScheduleParallel(layout._resolveUniformStack.ToReader(), 16, jobHandle);
            }
            
            public void Execute(int jobIndex, int itemIndex, int uniformIndex)
            {
                int addCount    = _addCounter.Get(uniformIndex);
                int removeCount = _removeCounter.Get(uniformIndex);

                if (addCount <= 0 && removeCount <= 0)
                {
                    return;
                }
                
                // Counters are zeroed here rather than in PlaybackClearBuffersJob, and only for
                // cells that are on the stack.
                _addCounter.Set(uniformIndex, 0);
                _removeCounter.Set(uniformIndex, 0);

                // A side with no pending entries is left as the default wrapper instead of being
                // fetched.
                UnsafeMarkupWrapper<int> addBuffer    = addCount <= 0 ? default : _uniformBuffer.GetAddBlock(uniformIndex);
                UnsafeMarkupWrapper<int> removeBuffer = removeCount <= 0 ? default : _uniformBuffer.GetRemoveBlock(uniformIndex);
                UnsafeMarkupWrapper<int> uniformToItemMap     = _uniformToItemMap.GetMarkupBlock(uniformIndex);
                // When additions cover all removals, every freed slot is refilled and no item
                // needs to move. Otherwise the list shrinks, and surviving items from the tail
                // move into the holes.
                if (addBuffer.Length >= removeBuffer.Length)
                {
                    OverrideWithAdd(uniformToItemMap, uniformIndex, addBuffer, removeBuffer);
                }
                else
                {
                    OverrideWithSwapBack(uniformToItemMap, uniformIndex, addBuffer, removeBuffer);
                }

                // The counter is updated after the rewrite because both Override methods read the
                // old count.
                int uniformItemCount = _uniformItemCounter.Get(uniformIndex) + addBuffer.Length - removeBuffer.Length;
                _uniformItemCounter.Set(uniformIndex, uniformItemCount);
            }

            /// <summary>
            /// Refills removed slots in remove-buffer order, then appends past the old count.
            /// Example: with 3 items, removed slot 1 and adds A, B, C, A goes to slot 1, B to slot
            /// 3 and C to slot 4, and the count becomes 5.
            /// </summary>
            private void OverrideWithAdd(UnsafeMarkupWrapper<int> uniformToItemMap, int uniformIndex, UnsafeMarkupWrapper<int> addBuffer, UnsafeMarkupWrapper<int> removeBuffer)
            {
                int2 uniformPosition    = _uniformSpace.IndexToLocal(uniformIndex);
                int  uniformItemCount   = _uniformItemCounter.Get(uniformIndex);

                for (int i = 0; i < addBuffer.Length; i++)
                {
                    int uniformToItemMapIndex = i < removeBuffer.Length ? removeBuffer.Read(i) : uniformItemCount++;
                    int itemIndex = addBuffer.Read(i);
                    SetUniformItemLink(uniformToItemMap, uniformPosition, uniformToItemMapIndex, itemIndex);
                }
            }

            /// <summary>
            /// Shrinks the list to newUniformItemCount. Removed slots below the new count are
            /// filled first from the remaining adds, then by moving surviving items from the tail.
            /// Removed slots at or above the new count are dropped along with the tail. Example: 6
            /// items, removed slots 1 and 4, no adds gives a new count of 4; slot 1 takes the item
            /// from slot 5, slot 4 lies past the end, and slots 0 to 3 stay filled.
            /// </summary>
            private void OverrideWithSwapBack(UnsafeMarkupWrapper<int> uniformToItemMap, int uniformIndex, UnsafeMarkupWrapper<int> addBuffer, UnsafeMarkupWrapper<int> removeBuffer)
            {
                int2 uniformPosition   = _uniformSpace.IndexToLocal(uniformIndex);
                int  uniformItemCount    = _uniformItemCounter.Get(uniformIndex);
                int  newUniformItemCount = uniformItemCount + addBuffer.Length - removeBuffer.Length;

                // Temporary marks for removed slots, sized to the old count, so the tail scan
                // never moves an item that is itself being removed.
                UnsafeBlockWrapper<byte> removeCheckBlock = UnsafeBlockWrapper<byte>.CreateInternal(uniformItemCount, Allocator.Temp);
                removeCheckBlock.Clear();
                for (int i = 0; i < removeBuffer.Length; i++)
                {
                    removeCheckBlock.Write(removeBuffer.Read(i), 1);
                }

                int addIndex      = 0;
                // The scan runs downward from the old end and keeps its position across
                // iterations, so each tail slot is examined only once.
                int swapBackIndex = uniformItemCount;
                for (int i = 0; i < removeBuffer.Length; i++)
                {
                    int uniformToItemMapIndex = removeBuffer.Read(i);
                    if (uniformToItemMapIndex >= newUniformItemCount) continue;

                    if (addIndex < addBuffer.Length)
                    {
                        int addItem = addBuffer.Read(addIndex++);
                        SetUniformItemLink(uniformToItemMap, uniformPosition, uniformToItemMapIndex, addItem);
                        continue;
                    }

                    // The scan stops at the new count, because surviving items below it are
                    // already in place.
                    while (--swapBackIndex >= newUniformItemCount)
                    {
                        if (removeCheckBlock.Read(swapBackIndex) != 0) continue;
                        int swapBackItem = uniformToItemMap.Read(swapBackIndex);
                        SetUniformItemLink(uniformToItemMap, uniformPosition, uniformToItemMapIndex, swapBackItem);
                        break;
                    }
                }
            }

            /// <summary>
            /// Links an item and a cell both ways. The item's slot block gets the cell slot at this
            /// cell's offset inside the item's stored bound, and the cell's list gets the item at
            /// that slot. The stored bound must already be the new one, which is why this job runs
            /// after PlaybackUpdateItemBoundJob.
            /// </summary>
            private void SetUniformItemLink(UnsafeMarkupWrapper<int> uniformToItemMap, int2 uniformPosition, int uniformToItemMapIndex, int itemIndex)
            {
                int uniformBoundIndex = GetInternalBoundIndex(_itemUniformBound.Read(itemIndex), uniformPosition);
                _itemToUniformMap.GetMarkupBlock(itemIndex).Write(uniformBoundIndex, uniformToItemMapIndex);
                uniformToItemMap.Write(uniformToItemMapIndex, itemIndex);
            }
        }

        /// <summary>
        /// Final step: empties the request stack, the requests of both pool managers and of the
        /// cell buffers, and the resolve stack, so the next round of queuing starts with empty
        /// queues.
        /// </summary>
        [BurstCompile]
        private struct PlaybackClearBuffersJob : IJob
        {
            private UnsafeStack<UpdateBoundRequest> _updateBoundRequests;
            private UnsafeMarkupPoolManager         _uniformToItemMap;
            private UnsafeMarkupPoolManager         _itemToUniformMap;
            private UnsafeStack<int>                _resolveUniformStack;
            private UnsafeUniformBuffer             _uniformBuffer;

            public static JobHandle Schedule(NativeUniformMultiBoundLayout layout, JobHandle jobHandle)
            {
                return new PlaybackClearBuffersJob()
                {
                    _updateBoundRequests = layout._updateBoundRequests,
                    _uniformToItemMap    = layout._uniformToItemMap,
                    _itemToUniformMap    = layout._itemToUniformMap,
                    _resolveUniformStack = layout._resolveUniformStack,
                    _uniformBuffer       = layout._uniformBuffer,
                }.Schedule(jobHandle);
            }

            public void Execute()
            {
                _updateBoundRequests.Clear();
                _uniformToItemMap.ClearRequests();
                _itemToUniformMap.ClearRequests();
                _uniformBuffer.ClearRequests();
                _resolveUniformStack.Clear();
            }
        }

        private Allocator _allocator;

        private          UniformSpace                                _uniformSpace;
        /// <summary>
        /// Item count of each cell, which is the valid length of that cell's item list.
        /// </summary>
        private          UnsafeUniformCounter                        _uniformItemCounter;
        private          UnsafeUniformCounter                        _addCounter;
        private          UnsafeUniformCounter                        _removeCounter;
        private          UnsafeBlockWrapper<float4>                  _itemsBound;
        private          UnsafeBlockWrapper<bool>                    _itemsBoundFlag;
        private          UnsafeBlockWrapper<int4>                    _itemUniformBound;
        private          UnsafeStack<UpdateBoundRequest>             _updateBoundRequests;
        private          UnsafeUniformBuffer                         _uniformBuffer;
        /// <summary>
        /// Per item, the slot that the item holds in each cell of its bound, indexed by
        /// GetInternalBoundIndex.
        /// </summary>
        private          UnsafeMarkupPoolManager                     _itemToUniformMap;
        /// <summary>
        /// Per cell, the list of item indices in that cell, valid up to the cell's item count.
        /// </summary>
        private          UnsafeMarkupPoolManager                     _uniformToItemMap;
        /// <summary>
        /// Cells with pending changes, filled by the size pass and drained by
        /// PlaybackUniformChangeJob.
        /// </summary>
        private          UnsafeStack<int>                            _resolveUniformStack;

        /// <summary>
        /// capacity sizes per-item storage and the request stack; all per-cell storage uses the
        /// space's Length.
        /// </summary>
        public NativeUniformMultiBoundLayout(int capacity, UniformSpace space, Allocator allocator)
        {
            _allocator           = allocator;
            _uniformSpace        = space;
            _uniformItemCounter  = UnsafeUniformCounter.CreateInternal(_uniformSpace.Length, _allocator);
            _addCounter          = UnsafeUniformCounter.CreateInternal(_uniformSpace.Length, allocator);
            _removeCounter       = UnsafeUniformCounter.CreateInternal(_uniformSpace.Length, allocator);
            _itemsBound          = UnsafeBlockWrapper<float4>.CreateInternal(capacity, allocator);
            // The flag block is the only per-item block created through CreateCleanInternal, and
            // HasBound reads it for items that may never have been written.
            _itemsBoundFlag      = UnsafeBlockWrapper<bool>.CreateCleanInternal(capacity, allocator);
            _itemUniformBound    = UnsafeBlockWrapper<int4>.CreateInternal(capacity, allocator);
            _updateBoundRequests = UnsafeStack<UpdateBoundRequest>.CreateInternal(capacity, allocator);
            _itemToUniformMap    = UnsafeMarkupPoolManager.Create(capacity, allocator);
            _uniformToItemMap    = UnsafeMarkupPoolManager.Create(_uniformSpace.Length, allocator);
            _uniformBuffer       = UnsafeUniformBuffer.Create(_uniformSpace.Length, allocator);
            _resolveUniformStack = UnsafeStack<int>.CreateInternal(_uniformSpace.Length, allocator);
        }

        /// <summary>
        /// Frees every block; the pool managers and the cell buffer are destroyed without the
        /// allocator argument that the others take. Afterwards the allocator and the space are
        /// reset to default.
        /// </summary>
        [ExcludeFromDocs]
        public void Dispose()
        {
            UnsafeUniformCounter.Destroy(ref _addCounter, _allocator);
            UnsafeUniformCounter.Destroy(ref _removeCounter, _allocator);
            UnsafeUniformCounter.Destroy(ref _uniformItemCounter, _allocator);
            UnsafeBlockWrapper<float4>.Destroy(ref _itemsBound, _allocator);
            UnsafeBlockWrapper<bool>.Destroy(ref _itemsBoundFlag, _allocator);
            UnsafeBlockWrapper<int4>.Destroy(ref _itemUniformBound, _allocator);
            UnsafeStack<UpdateBoundRequest>.Destroy(ref _updateBoundRequests, _allocator);
            UnsafeMarkupPoolManager.Destroy(ref _uniformToItemMap);
            UnsafeMarkupPoolManager.Destroy(ref _itemToUniformMap);
            UnsafeUniformBuffer.Destroy(ref _uniformBuffer);
            UnsafeStack<int>.Destroy(ref _resolveUniformStack, _allocator);

            _allocator    = default;
            _uniformSpace = default;
        }

        public bool HasBound(int itemIndex) => _itemsBoundFlag.Read(itemIndex);

        /// <summary>
        /// Grows only: a capacity at or below the current length returns without change. Per-cell
        /// storage is not resized.
        /// </summary>
        public void Resize(int capacity)
        {
            if (_itemsBound.Length >= capacity) return;

            _itemsBound.Resize(capacity, _allocator, true);
            _itemsBoundFlag.Resize(capacity, _allocator, true);
            _itemUniformBound.Resize(capacity, _allocator, true);
            _updateBoundRequests.Resize(capacity, _allocator);
            _itemToUniformMap.Resize(capacity);
        }

        public float4 GetWorldBound(int cacheIndex) => _itemsBound.Read(cacheIndex);
        public int4   GetUniformBound(int cacheIndex) => _itemUniformBound.Read(cacheIndex);

        /// <summary>
        /// Number of cells the item covers. Example: bound (2,3,4,5) gives 3 * 3 = 9.
        /// </summary>
        public int GetUniformBoundSize(int cacheIndex)
        {
            int4 bound = _itemUniformBound.Read(cacheIndex);
            return (bound.z - bound.x + 1) * (bound.w - bound.y + 1);
        }

        /// <summary>
        /// View of a cell's items, with a length equal to its item count, or default when the
        /// cell's block is empty. It reflects the last completed playback.
        /// </summary>
        public NativeArray<int> AsNativeArray(int uniformIndex)
        {
            UnsafeMarkupWrapper<int> buffer = _uniformToItemMap.GetMarkupBlock(uniformIndex);
            return buffer.Length > 0
                       ? buffer.AsNativeArray(_uniformItemCounter.Get(uniformIndex))
                       : default;
        }

        public UpdateParallelBuffer AsUpdateParallelBuffer() => new UpdateParallelBuffer(this);
        public ResolveSizeHandle AsResolveSizeHandle() => new ResolveSizeHandle(this);

        /// <summary>
        /// Schedules the full playback chain, with each step depending on the previous handle. With
        /// internalSizeResolve false, the caller must already have run ResolveSizeHandle and pushed
        /// the changed cells. Cell lists and buffers grow before requests are applied. Item slot
        /// blocks are resized after the requests read them and before the change job writes them.
        /// Cell lists shrink only after compaction, and the queues clear last.
        /// </summary>
        public JobHandle PlaybackChanges(JobHandle jobHandle, bool internalSizeResolve = true)
        {
            if (internalSizeResolve)
            {
                jobHandle = PlaybackMultiUniformSizeJob.ScheduleParallel(this, jobHandle);
            }
            
            jobHandle = PrepareChanges(jobHandle);
            jobHandle = PlaybackUpdateItemBoundJob.ScheduleParallel(this, jobHandle);
            jobHandle = _itemToUniformMap.PlaybackReduceResize(jobHandle);
            jobHandle = _itemToUniformMap.PlaybackExceedResize(jobHandle);
            jobHandle = PlaybackUniformChangeJob.Schedule(this, jobHandle);
            jobHandle = CleanupChanges(jobHandle);
            jobHandle = PlaybackClearBuffersJob.Schedule(this, jobHandle);
            return jobHandle;
        }

        /// <summary>
        /// Grows cell lists, applies item slot block pool changes and prepares cell buffers as
        /// three chains that all start from the same input handle, then joins them.
        /// </summary>
        private JobHandle PrepareChanges(JobHandle jobHandle)
        {
            JobHandle mapExceedJob  = _uniformToItemMap.PlaybackPoolChanges(jobHandle);
            mapExceedJob = _uniformToItemMap.PlaybackExceedResize(mapExceedJob);
            
            JobHandle itemMapJob = _itemToUniformMap.PlaybackPoolChanges(jobHandle);
            JobHandle bufferJob  = _uniformBuffer.PrepareBuffer(jobHandle);
            
            return JobHandle.CombineDependencies(mapExceedJob, itemMapJob, bufferJob);
        }

        /// <summary>
        /// Shrinks cell lists and cleans up the cell buffers side by side once compaction has
        /// finished.
        /// </summary>
        private JobHandle CleanupChanges(JobHandle jobHandle)
        {
            JobHandle mapReduceJob = _uniformToItemMap.PlaybackReduceResize(jobHandle);
            JobHandle bufferJob    = _uniformBuffer.CleanupBuffer(jobHandle);
            return JobHandle.CombineDependencies(mapReduceJob, bufferJob);
        }
        
        /// <summary>
        /// Row-major offset of a cell inside a bound, which matches the layout of the slot blocks.
        /// Example: for bound (2,3,4,5) with width 3, cell (3,5) is relative (1,2), so its offset
        /// is 2 * 3 + 1 = 7.
        /// </summary>
        private static int GetInternalBoundIndex(int4 uniformBound, int2 uniformPosition)
        {
            int2 relative = uniformPosition - uniformBound.xy;
            return math.mad(relative.y, uniformBound.z - uniformBound.x + 1, relative.x);
        }
    }
}
