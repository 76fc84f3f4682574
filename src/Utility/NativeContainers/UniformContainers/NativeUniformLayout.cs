using System;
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
    /// <summary>
    /// This container is a high performance container for a uniform spatial manager. It is designed to be used in
    /// combination with a job system and allows for temporarily adding and removing items to a per-uniform basis.
    ///
    /// The per-uniform resolve happens by using a multi-step add_request and remove_request method, where each finalizes when
    /// prompted via a Resolve method.
    ///
    /// Since this structure abandons the "dictionary" architecture of caching or keeping track of references, the additional
    /// setup code is up to the end user's discretion. It is advised to create a surrounding wrapper for this feature and
    /// handle the initial caching within there.
    /// </summary>
    [NativeContainer]
    public struct NativeUniformLayout : IDisposable
    {
        private Allocator _allocator;
        private UniformSpace _uniformSpace;

        //Per Item Mapping:
        //Used to keep track of items which are in or being removed from the list.
        private UnsafeBlockWrapper<ItemMapping> _itemToUniformMap;

        //Used within the "Update": get current Position
        private UnsafeBlockWrapper<float2> _cachedWorldPositions;

        //Used for the positional resolve where items are being actually updated to their static layout
        //(ResolveItem: internal (uniform) index is resolved and gets set, so only read or release in update)
        private UnsafeStack<ResolveItemRequest> _resolveItemRequests;

        //Size of the uniform:
        //Used for summarizing and storing the potential changes in an uniform. Used to resize the buffer once
        //
        // - Counts the exit intentions of items in an uniform
        // - Counts the entry intentions of items in an uniform
        // - Keeps track of the total size of an uniform
        // - UniformResizeRequest is used to create and clear buffer for the pair below
        private UnsafeUniformCounter _addCounter;
        private UnsafeUniformCounter _removeCounter;
        private UnsafeUniformCounter _uniformItemCounter;

        //Archetype
        // - Fallback Array Uniform Index to Item Index
        // - Fast Buffer where item should be added or removed.
        private UnsafeMarkupPoolManager _uniformToItemMap;
        private UnsafeUniformBuffer _uniformBuffer;

        //Temporary Helper Buffers
        private UnsafeStack<int> _resolveUniformStack;

        public NativeUniformLayout(int capacity, UniformSpace space, Allocator allocator)
        {
            _allocator = allocator;
            _uniformSpace = space;
            _itemToUniformMap = UnsafeBlockWrapper<ItemMapping>.CreateInternal(capacity, allocator);
            _cachedWorldPositions = UnsafeBlockWrapper<float2>.CreateInternal(capacity, allocator);
            _resolveItemRequests = UnsafeStack<ResolveItemRequest>.CreateInternal(capacity, allocator);

            _uniformToItemMap = UnsafeMarkupPoolManager.Create(_uniformSpace.Length, allocator);
            _addCounter = UnsafeUniformCounter.CreateInternal(_uniformSpace.Length, allocator);
            _removeCounter = UnsafeUniformCounter.CreateInternal(_uniformSpace.Length, allocator);
            _uniformItemCounter = UnsafeUniformCounter.CreateInternal(_uniformSpace.Length, allocator);
            _uniformBuffer = UnsafeUniformBuffer.Create(_uniformSpace.Length, allocator);

            _resolveUniformStack = UnsafeStack<int>.CreateInternal(_uniformSpace.Length, allocator);
        }

        [Attributes.ExcludeFromDocs]
        public void Dispose()
        {
            UnsafeBlockWrapper<ItemMapping>.Destroy(ref _itemToUniformMap, _allocator);
            UnsafeBlockWrapper<float2>.Destroy(ref _cachedWorldPositions, _allocator);
            UnsafeStack<ResolveItemRequest>.Destroy(ref _resolveItemRequests, _allocator);

            UnsafeMarkupPoolManager.Destroy(ref _uniformToItemMap);
            UnsafeUniformCounter.Destroy(ref _addCounter, _allocator);
            UnsafeUniformCounter.Destroy(ref _removeCounter, _allocator);
            UnsafeUniformCounter.Destroy(ref _uniformItemCounter, _allocator);
            UnsafeUniformBuffer.Destroy(ref _uniformBuffer);
            UnsafeStack<int>.Destroy(ref _resolveUniformStack, _allocator);

            _allocator = Allocator.None;
            _uniformSpace = default;

            _itemToUniformMap = default;
            _cachedWorldPositions = default;
            _resolveItemRequests = default;
            _uniformToItemMap = default;
            _uniformBuffer = default;
            _resolveUniformStack = default;
        }

        /// <summary>
        /// <p>Be aware that resizing also resets adding and removing requests.</p>
        /// <p>If you want to resize whilst handling adding and removing in two distinct calls and
        /// it is possible that particles are added and removed in the meantime, call
        /// ResetLayout before resizing.</p>
        /// </summary>
        public void Resize(int capacity)
        {
            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (_itemToUniformMap.Length >= capacity)
            {
                return;
            }

            // The cell-side structures are sized by the uniform space, so only per-item storage
            // depends on capacity.
            _itemToUniformMap.Resize(capacity, _allocator, true);
            _cachedWorldPositions.Resize(capacity, _allocator, true);
            _resolveItemRequests.Resize(capacity, _allocator);
        }

        public float2 GetPosition(int cacheIndex)
        {
            return _cachedWorldPositions.Read(cacheIndex);
        }

        public NativeArray<int> AsNativeArray(int uniformIndex)
        {
            // An empty or released block yields a default array, so callers must check IsCreated
            // before use.
            var markupWrapper = _uniformToItemMap.GetMarkupBlock(uniformIndex);
            if (markupWrapper.Length <= 0)
                return default;

            // The length comes from the item counter, not the block, because the block is rounded
            // up to a power of two and may hold unused slots.
            var length = _uniformItemCounter.Get(uniformIndex);
            return markupWrapper.AsNativeArray(length);
        }

        /// <summary>
        /// Allows to retrieve the handle for parallel writing.
        /// </summary>
        /// <returns></returns>
        public UpdateParallelBuffer AsUpdateParallelBuffer()
        {
            return new UpdateParallelBuffer(this);
        }

        /// <summary>
        /// Retrieves a job parallel writer.
        /// Each index is for one uniform only and, thus, no conflicts are possible when parallel writing.
        /// </summary>
        /// <returns>Location Write Buffer</returns>
        public ResolveSizeHandle AsResolveSizeHandle()
        {
            return new ResolveSizeHandle(this);
        }

        /// <summary>
        /// The order matters. Buffers are sized first from the counts recorded by Resolve. Item
        /// requests then fill each cell's add and remove blocks, and the change job consumes those
        /// blocks. Shrinking happens only after entries have been compacted, and the request stacks
        /// are cleared last.
        /// </summary>
        public JobHandle PlayBackChanges(JobHandle jobHandle)
        {
            var workingHandle = jobHandle;
            workingHandle = PrepareChanges(workingHandle);

            workingHandle = PlaybackResolveItemJob.ScheduleParallel(this, workingHandle);
            workingHandle = PlaybackUniformChangeJob.ScheduleParallel(this, workingHandle);
            workingHandle = CleanupChanges(workingHandle);
            workingHandle = PlaybackClearBuffersJob.Schedule(this, workingHandle);

            return workingHandle;
        }

        private JobHandle PrepareChanges(JobHandle jobHandle)
        {
            // Pool changes are played back before exceed resizes, and this chain runs in parallel
            // with preparing the uniform buffer. Both must finish before any request is written.
            var jobHandleMarkupManager = _uniformToItemMap.PlaybackPoolChanges(jobHandle);
            jobHandleMarkupManager = _uniformToItemMap.PlaybackExceedResize(jobHandleMarkupManager);

            var jobHandleUniformBuffer = _uniformBuffer.PrepareBuffer(jobHandle);

            return JobHandle.CombineDependencies(jobHandleMarkupManager, jobHandleUniformBuffer);
        }

        private JobHandle CleanupChanges(JobHandle jobHandle)
        {
            // Reduce resizes run after the change job, so a block is shrunk only once its live
            // entries sit below the new count.
            var jobHandleMarkupManager = _uniformToItemMap.PlaybackReduceResize(jobHandle);
            var jobHandleUniformBuffer = _uniformBuffer.CleanupBuffer(jobHandle);

            return JobHandle.CombineDependencies(jobHandleMarkupManager, jobHandleUniformBuffer);
        }

        [NativeContainerIsAtomicWriteOnly]
        public struct UpdateParallelBuffer
        {
            private readonly UniformSpace _uniformSpace;

            private UnsafeBlockWrapper<ItemMapping> _itemToUniformMap;
            private UnsafeBlockWrapper<float2> _cachedWorldPositions;
            private UnsafeStack<ResolveItemRequest> _resolveItemRequests;

            private UnsafeUniformCounter _addCounter;
            private UnsafeUniformCounter _removeCounter;

            public UpdateParallelBuffer(NativeUniformLayout layout)
            {
                _uniformSpace = layout._uniformSpace;

                _itemToUniformMap = layout._itemToUniformMap;
                _cachedWorldPositions = layout._cachedWorldPositions;
                _resolveItemRequests = layout._resolveItemRequests;

                _addCounter = layout._addCounter;
                _removeCounter = layout._removeCounter;
            }

            public float2 GetPosition(int itemIndex)
            {
                return _cachedWorldPositions.Read(itemIndex);
            }

            public void WritePosition(int itemIndex, float2 worldPosition)
            {
                _cachedWorldPositions.Write(itemIndex, worldPosition);
            }

            public ResolveItemRequest Add(int itemIndex, float2 worldPosition, int uniformIndex)
            {
                // The position is cached per item index. It is not tied to the cell, so it can be
                // read back without resolving the layout.
                _cachedWorldPositions.Write(itemIndex, worldPosition);
                PushAdd(uniformIndex);
                return new ResolveItemRequest(itemIndex, uniformIndex);
            }

            public ResolveItemRequest Update(int itemIndex, float2 worldPosition, int uniformIndex, out int cachedIndex)
            {
                _cachedWorldPositions.Write(itemIndex, worldPosition);
                PushAdd(uniformIndex);

                //NOTE: remove will be resolved via add, so it is possible to leave removeUniformIndex empty.
                PushRemove(itemIndex, out var itemMapping);
                cachedIndex = itemMapping.UniformIndex;

                return new ResolveItemRequest(itemIndex, uniformIndex, itemMapping);
            }

            public ResolveItemRequest Remove(int itemIndex, out int cachedIndex)
            {
                PushRemove(itemIndex, out var itemMapping);
                cachedIndex = itemMapping.UniformIndex;

                // An add index of -1 makes playback skip the add and only free the item's current
                // slot.
                return new ResolveItemRequest(itemIndex, -1, itemMapping);
            }

            public void PushRequests(NativeArray<ResolveItemRequest> requests)
            {
                _resolveItemRequests.AtomicPush(requests);
            }

            #region AddRemoveRequest

            private void PushAdd(int uniformIndex)
            {
                _addCounter.AtomicIncrement(uniformIndex);
            }

            private void PushRemove(int itemIndex, out ItemMapping itemMapping)
            {
                // The item must already be placed in a cell, since its stored mapping decides
                // which cell's remove counter is raised.
                itemMapping = _itemToUniformMap.Read(itemIndex);
                _removeCounter.AtomicIncrement(itemMapping.UniformIndex);
            }

            #endregion
        }

        public readonly struct ItemMapping
        {
            public readonly int UniformIndex;
            public readonly int InternalIndex;

            public ItemMapping(int uniformIndex, int internalIndex)
            {
                UniformIndex = uniformIndex;
                InternalIndex = internalIndex;
            }
        }

        public readonly struct ResolveItemRequest
        {
            public readonly int ItemIndex;
            public readonly int AddUniformIndex;

            public readonly int RemoveUniformIndex;
            public readonly int RemoveInternalIndex;

            public ResolveItemRequest(int itemIndex, int addUniformIndex)
            {
                ItemIndex = itemIndex;
                AddUniformIndex = addUniformIndex;

                // -1 marks "no removal", which the item playback job checks before touching a
                // remove block.
                RemoveUniformIndex = -1;
                RemoveInternalIndex = -1;
            }

            public ResolveItemRequest(int itemIndex, int addUniformIndex, ItemMapping itemMapping)
            {
                ItemIndex = itemIndex;
                AddUniformIndex = addUniformIndex;

                RemoveUniformIndex = itemMapping.UniformIndex;
                RemoveInternalIndex = itemMapping.InternalIndex;
            }
        }

        public struct ResolveSizeHandle
        {
            private UnsafeUniformBuffer _uniformBuffer;

            private UnsafeUniformCounter _addCounter;
            private UnsafeUniformCounter _removeCounter;
            private UnsafeUniformCounter _uniformItemCounter;

            private UnsafeMarkupPoolManager _uniformToItemMap;
            private UnsafeStack<int> _resolveUniformStack;

            public ResolveSizeHandle(NativeUniformLayout layout)
            {
                _uniformBuffer = layout._uniformBuffer;
                _addCounter = layout._addCounter;
                _removeCounter = layout._removeCounter;
                _uniformItemCounter = layout._uniformItemCounter;

                _uniformToItemMap = layout._uniformToItemMap;
                _resolveUniformStack = layout._resolveUniformStack;
            }

            public bool Resolve(int uniformIndex)
            {
                var addCount = _addCounter.Get(uniformIndex);
                var removeCount = _removeCounter.Get(uniformIndex);

                // Both resize amounts are recorded before the early return, so the per-cell add
                // and remove blocks are sized from the same counts the change job reads later.
                _uniformBuffer.AtomicAddResize(uniformIndex, addCount);
                _uniformBuffer.AtomicRemoveResize(uniformIndex, removeCount);

                if (addCount <= 0 && removeCount <= 0)
                {
                    return false;
                }

                var currentCount = _uniformItemCounter.Get(uniformIndex);
                var nextCount = currentCount + addCount - removeCount;

                // A cell that ends empty has its block released instead of resized, but only if it
                // held items before this batch.
                if (nextCount == 0)
                {
                    if (currentCount > 0)
                    {
                        _uniformToItemMap.AtomicAddReleaseRequest(uniformIndex);
                    }
                }
                else if (nextCount > currentCount)
                {
                    // Capacity grows in powers of two so a cell is not reallocated on every small
                    // increase. For example, 5 items plus 4 added gives 9, which asks for a block
                    // of 16.
                    var requiredMarkupCapacity = math.ceilpow2(nextCount);
                    _uniformToItemMap.AtomicAddExceedResizeRequest(uniformIndex, requiredMarkupCapacity);
                }
                else if (nextCount < currentCount)
                {
                    //If next count is at least two steps smaller than the current count, we might want to resize
                    var currentCapacity = math.ceilpow2(currentCount);
                    var requiredCapacity = math.ceilpow2(nextCount);

                    // The gap is measured between power-of-two capacities, not item counts. For
                    // example, 20 items dropping to 5 compares 32 with 8, a gap of 24, so a shrink
                    // to 8 is requested. 4 dropping to 3 compares 4 with 4 and keeps the block.
                    if (currentCapacity - requiredCapacity > 2)
                    {
                        _uniformToItemMap.AtomicAddReduceResizeRequest(uniformIndex, requiredCapacity);
                    }
                }

                return true;
            }

            public void PushResolveIndexes(NativeArray<int> uniformIndexes)
            {
                _resolveUniformStack.AtomicPush(uniformIndexes);
            }

            public void PushResolveIndexes(UnsafeMarkupWrapper<int> items, int count)
            {
                // A zero or negative count is ignored so nothing is pushed onto the resolve stack.
                if (count <= 0)
                    return;

                _resolveUniformStack.AtomicPush(items, count);
            }
        }

        [BurstCompile]
        private struct PlaybackResolveItemJob : IJobParallelForStack<ResolveItemRequest>
        {
            private UnsafeUniformBuffer _uniformBuffer;

            public static JobHandle ScheduleParallel(NativeUniformLayout layout, JobHandle jobHandle)
            {
                var parallelFor = new PlaybackResolveItemJob
                {
                    _uniformBuffer = layout._uniformBuffer
                };

                // Requests are processed in batches of 32. They only write into per-cell blocks
                // through atomic calls, so order between batches does not matter.
                return parallelFor.ScheduleParallel(layout._resolveItemRequests.ToReader(), 32, jobHandle);
            }

            public void Execute(int jobIndex, int itemIndex, ResolveItemRequest request)
            {
                // Add and remove are independent. An Update request can do both, to different
                // cells or the same one.
                if (request.AddUniformIndex >= 0)
                {
                    _uniformBuffer.AtomicAdd(request.AddUniformIndex, request.ItemIndex);
                }

                if (request.RemoveUniformIndex >= 0)
                {
                    _uniformBuffer.AtomicRemove(request.RemoveUniformIndex, request.RemoveInternalIndex);
                }
            }
        }

        [BurstCompile]
        private struct PlaybackUniformChangeJob : IJobParallelForStack<int>
        {
            private UnsafeUniformCounter _addCounter;
            private UnsafeUniformCounter _removeCounter;

            private UnsafeUniformCounter _uniformItemCounter;

            private UnsafeBlockWrapper<ItemMapping> _itemToUniformMap;
            private UnsafeMarkupPoolManager _uniformToItemMap;

            private UnsafeUniformBuffer _uniformBuffer;

            public static JobHandle ScheduleParallel(NativeUniformLayout layout, JobHandle jobHandle)
            {
                var parallelFor = new PlaybackUniformChangeJob
                {
                    _addCounter = layout._addCounter,
                    _removeCounter = layout._removeCounter,
                    _uniformItemCounter = layout._uniformItemCounter,

                    _itemToUniformMap = layout._itemToUniformMap,
                    _uniformToItemMap = layout._uniformToItemMap,

                    _uniformBuffer = layout._uniformBuffer
                };

                // Each entry is one cell, so parallel iterations write to separate blocks,
                // provided a cell index is pushed only once per batch.
                return parallelFor.ScheduleParallel(layout._resolveUniformStack.ToReader(), 16, jobHandle);
            }

            public void Execute(int jobIndex, int itemIndex, int uniformIndex)
            {
                //Resolve AddCounter
                var addCount = _addCounter.Get(uniformIndex);
                var removeCount = _removeCounter.Get(uniformIndex);

                if (addCount <= 0 && removeCount <= 0)
                {
                    return;
                }

                // The counters are zeroed here, after being read, so the next batch starts
                // counting from zero for every cell this job touched.
                _addCounter.Set(uniformIndex, 0);
                _removeCounter.Set(uniformIndex, 0);

                //1. Get Block:
                var uniformToItemMap = _uniformToItemMap.GetMarkupBlock(uniformIndex);
                var addRequests = addCount > 0
                    ? _uniformBuffer.GetAddBlock(uniformIndex)
                    : default;

                var removeRequests = removeCount > 0
                    ? _uniformBuffer.GetRemoveBlock(uniformIndex)
                    : default;

                //2. Decide Method:
                if (addCount >= removeCount)
                {
                    OverrideWithAdd(uniformToItemMap, uniformIndex, addRequests, removeRequests);
                }
                else
                {
                    OverrideWithSwapBack(uniformToItemMap, uniformIndex, addRequests, removeRequests);
                }

                //Finish:
                var nextCounter = _uniformItemCounter.Get(uniformIndex) + addCount - removeCount;
                _uniformItemCounter.Set(uniformIndex, nextCounter);
            }

            private void OverrideWithAdd(
                UnsafeMarkupWrapper<int> uniformToItemMap, int uniformIndex,
                UnsafeMarkupWrapper<int> addBuffer, UnsafeMarkupWrapper<int> removeBuffer)
            {
                //1. Direct Write All Requests in backup list and back-overrides
                var nextIndex = _uniformItemCounter.Get(uniformIndex);

                for (var i = 0; i < addBuffer.Length; i++)
                {
                    var toWriteIndex = i < removeBuffer.Length
                        ? removeBuffer.Read(i)
                        : nextIndex++;

                    var itemIndex = addBuffer.Read(i);

                    SetUniformItemLink(uniformToItemMap, uniformIndex, toWriteIndex, itemIndex);
                }
            }

            private void OverrideWithSwapBack(
                UnsafeMarkupWrapper<int> uniformToItemMap, int uniformIndex,
                UnsafeMarkupWrapper<int> addBuffer, UnsafeMarkupWrapper<int> removeBuffer)
            {
                /*
                 * NOTES
                 * After resolving the mappings, item counts should be the same as the actual read size of uniformItemMap.
                 */

                //1. Swap Back:
                // - Create Bit Mask (Remove, because it is expected to have less removals)
                // - Forward and backward swap remaining, non-removed indexes
                var currentCount = _uniformItemCounter.Get(uniformIndex);
                // Here removes exceed adds, so nextCount is smaller than currentCount. Only
                // removed slots below nextCount need refilling, and the slots from nextCount up
                // fall away when the count is lowered.
                var nextCount = currentCount + addBuffer.Length - removeBuffer.Length;

                // The mask has one byte per current slot and marks which slots are being removed,
                // so the tail scan can skip items that are themselves leaving. Temp memory is used
                // because it is only needed inside this call.
                var removeMask = UnsafeBlockWrapper<byte>.CreateInternal(currentCount, Allocator.Temp);
                removeMask.Clear();

                for (var i = 0; i < removeBuffer.Length; i++)
                {
                    removeMask.Write(removeBuffer.Read(i), 1);
                }

                //Algorithm:
                //a. Find Next Valid Item Index from the Back
                //b. Find Next Removed Item index from the Front
                //c. Set (a) at (b)
                //d. All (b) accounted in way behind (nextCount) via InstantiateRemove? YES/NO
                // -> YES: Done, the next index is the last valid one.
                // -> NO: Repeat for all remove indexes.
                var nextAddIndex = 0;
                // backIndex is shared by every iteration and only moves downward, so each tail
                // item is moved at most once and the whole scan is linear in currentCount.
                var backIndex = currentCount;

                for (var i = 0; i < removeBuffer.Length; i++)
                {
                    var itemIndex = removeBuffer.Read(i);

                    //1. Fill in Removed Index:
                    if (itemIndex < nextCount)
                    {
                        //1.1. Take from Add Block
                        if (nextAddIndex < addBuffer.Length)
                        {
                            var takenIndex = addBuffer.Read(nextAddIndex++);
                            SetUniformItemLink(uniformToItemMap, uniformIndex, itemIndex, takenIndex);

                            continue;
                        }

                        //1.2 Take from Back
                        while (--backIndex >= nextCount)
                        {
                            if (removeMask.Read(backIndex) != 0)
                            {
                                continue;
                            }

                            var takenIndex = uniformToItemMap.Read(backIndex);
                            SetUniformItemLink(uniformToItemMap, uniformIndex, itemIndex, takenIndex);

                            break;
                        }
                    }

                    //2. Item Index either is day exceeding next count or considered before "next count" for writing
                    //   removed entries.
                    //  ... do nothing here.
                }
            }

            /// <summary>
            /// Both directions are written together so that a cell slot and an item's ItemMapping
            /// always point at each other. Later Update and Remove calls rely on that mapping to
            /// find the slot to free.
            /// </summary>
            private void SetUniformItemLink(UnsafeMarkupWrapper<int> uniformToItemMap, int uniformIndex,
                int uniformToItemMapIndex, int itemIndex)
            {
                uniformToItemMap.Write(uniformToItemMapIndex, itemIndex);
                _itemToUniformMap.Write(itemIndex, new ItemMapping(uniformIndex, uniformToItemMapIndex));
            }
        }

        [BurstCompile]
        private struct PlaybackClearBuffersJob : IJob
        {
            private UnsafeStack<ResolveItemRequest> _resolveItemRequests;
            private UnsafeMarkupPoolManager _uniformToItemMap;
            private UnsafeStack<int> _resolveUniformStack;
            private UnsafeUniformBuffer _uniformBuffer;

            public static JobHandle Schedule(NativeUniformLayout layout, JobHandle jobHandle)
            {
                var intersectedJob = new PlaybackClearBuffersJob
                {
                    _resolveItemRequests = layout._resolveItemRequests,
                    _uniformToItemMap = layout._uniformToItemMap,
                    _resolveUniformStack = layout._resolveUniformStack,
                    _uniformBuffer = layout._uniformBuffer
                };

                return intersectedJob.Schedule(jobHandle);
            }

            public void Execute()
            {
                // The stacks and request lists are cleared here, but the counters are not, because
                // the change job already zeroed them for each processed cell.
                _resolveItemRequests.Clear();
                _resolveUniformStack.Clear();
                _uniformToItemMap.ClearRequests();
                _uniformBuffer.ClearRequests();
            }
        }
    }
}
