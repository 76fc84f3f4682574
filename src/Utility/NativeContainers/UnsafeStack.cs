using System;
using System.Threading;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Utility.NativeContainers.MemoryManagement;

namespace Utility.NativeContainers
{
    /// <summary>
    /// Fixed-capacity stack over an unsafe block plus a shared item counter. Plain and atomic
    /// members must not be mixed on the same stack while jobs run in parallel.
    /// </summary>
    public unsafe struct UnsafeStack<T> where T : unmanaged
    {
        /// <summary>
        ///     Unsafe wrapper for stack data
        /// </summary>
        private UnsafeBlockWrapper<T> _unsafeBlock;

        /// <summary>
        ///     Unsafe counter for storing items count
        /// </summary>
        private UnsafeDataWrapper<int> _unsafeData;
        
        
        
        /// <summary>
        ///     Capacity of the stack
        /// </summary>
        public int Capacity
        {
            get { return _unsafeBlock.Length; }
        }

        /// <summary>
        ///     Number of items added
        /// </summary>
        public int Count
        {
            get { return _unsafeData.Data; }
        }

        /// <summary>
        ///     Determines whether stack is created
        /// </summary>
        public bool IsCreated
        {
            // True if either part is allocated, so a half-created stack still reports created and
            // can still be destroyed.
            get { return _unsafeBlock.IsCreated || _unsafeData.IsCreated; }
        }
        
        
        
        public static UnsafeStack<T> CreateInternal(int capacity, Allocator allocator)
        {
            UnsafeStack<T> stack = new UnsafeStack<T>();

            stack._unsafeBlock = UnsafeBlockWrapper<T>.CreateInternal(capacity, allocator);
            stack._unsafeData = UnsafeDataWrapper<int>.Create(allocator);

            return stack;
        }

        /// <summary>
        /// Frees both the item block and the counter. The allocator passed in must be the one used
        /// at creation.
        /// </summary>
        public static void Destroy(ref UnsafeStack<T> stack, Allocator allocator)
        {
            UnsafeBlockWrapper<T>.Destroy(ref stack._unsafeBlock, allocator);
            UnsafeDataWrapper<int>.Destroy(ref stack._unsafeData, allocator);
        }

        public NativeStack<T>.Reader ToReader()
        {
            return new NativeStack<T>.Reader(this);
        }

        /// <summary>
        ///     Resizes the stack with a new capacity along with migration of existing items
        /// </summary>
        /// <param name="capacity">New capacity for the stack</param>
        /// <param name="allocator">Desired memory allocator</param>
        public void Resize(int capacity, Allocator allocator)
        {
            // Only the item block is resized and the count is kept. Shrinking below Count leaves
            // the count past the new capacity.
            _unsafeBlock.Resize(capacity, allocator, true);
        }

        /// <summary>
        ///     Removes and returns the item from the top of the stack
        /// </summary>
        /// <summary>
        /// Empties the stack; the memory stays allocated.
        /// </summary>
        public void Clear()
        {
            _unsafeData.Data = 0;
        }

        public T Pop()
        {
            // No empty check is made here. Popping an empty stack reads index -1 and leaves the
            // count at -1.
            return _unsafeBlock.Read(--_unsafeData.Data);
        }

        public bool TryPop(out T item)
        {
            int topIndex = _unsafeData.Data - 1;
            if (topIndex >= 0)
            {
                item = _unsafeBlock.Read(--_unsafeData.Data);
            }
            else
            {
                item = default;
                return false;
            }

            return true;
        }
        
        public bool TryAtomicPop(out T item)
        {
            // The decrement reserves the top slot before it is read, so two parallel pops never
            // get the same index. On failure the count is restored, and other threads may briefly
            // see it below zero.
            int topIndex = Interlocked.Decrement(ref _unsafeData.Data);
            if (topIndex < 0)
            {
                Interlocked.Increment(ref _unsafeData.Data);
                item = default;
                return false;
            }
            
            item = _unsafeBlock.Read(topIndex);
            return true;
        }
        
        public UnsafeMarkupWrapper<T> AtomicPop(int count)
        {
            // Reserves count items from the top in one step. The returned range starts at the new
            // count, e.g. count 10 minus 3 gives a range over indices 7 to 9. No check for
            // underflow is made.
            int fromIndex = Interlocked.Add(ref _unsafeData.Data, -count);
            return _unsafeBlock.GetMarkupWrapper(fromIndex, count);
        }

        /// <summary>
        ///     Places an item onto the top of the stack
        /// </summary>
        /// <param name="item">Item to push</param>
        public void Push(T item)
        {
            // Unchecked push. The caller must guarantee that Count is below Capacity.
            _unsafeBlock.Write(_unsafeData.Data++, item);
        }

        public bool TryPush(T item)
        {
            // Pushes only while one more item still fits, e.g. capacity 4 accepts the push at
            // count 3 and rejects it at count 4.
            if (_unsafeData.Data + 1 <= _unsafeBlock.Length)
            {
                _unsafeBlock.Write(_unsafeData.Data++, item);
            }
            else
            {
                return false;
            }

            return true;
        }

        public bool TryAtomicPush(T item)
        {
            // Increment returns the new count, so subtracting 1 gives this thread its own reserved
            // slot. An out-of-range reservation is undone, and other threads may briefly see a
            // count above Capacity.
            int topIndex = Interlocked.Increment(ref _unsafeData.Data) - 1;
            if (_unsafeBlock.IsInRange(topIndex))
            {
                _unsafeBlock.Write(topIndex, item);
                return true;
            }
            
            Interlocked.Decrement(ref _unsafeData.Data);
            return false;
        }
        
        /// <summary>
        ///     Atomically appends an item to the tail of the stack
        /// </summary>
        /// <param name="item">Item to push</param>
        public void AtomicPush(T item)
        {
            // Reserves a slot without a capacity check. Overflowing the capacity is left to the
            // caller.
            int fromIndex = Interlocked.Increment(ref _unsafeData.Data) - 1;
            _unsafeBlock.Write(fromIndex, item);
        }
        
        /// <summary>
        ///     Atomically appends array items to the tail of the stack
        /// </summary>
        /// <param name="array">Array of items</param>
        public void AtomicPush(NativeArray<T> array)
        {
            // Interlocked.Add returns the count after the add, so subtracting the length gives the
            // first reserved index. With count 5 and 3 items, the items are written to slots 5 to
            // 7.
            int fromIndex = Interlocked.Add(ref _unsafeData.Data, array.Length) - array.Length;
            _unsafeBlock.CopyFrom(array, fromIndex, array.Length);
        }

        /// <summary>
        ///     Atomically appends items to the tail of the stack
        /// </summary>
        /// <param name="items">Reader of items</param>
        /// <param name="count">Count of items to push</param>
        public void AtomicPush(UnsafeMarkupWrapper<T> items, int count)
        {
            int fromIndex = Interlocked.Add(ref _unsafeData.Data, count) - count;
            _unsafeBlock.CopyFrom(items, fromIndex, count);
        }
        
        /// <summary>
        ///     Copies stored items to native array
        /// </summary>
        /// <param name="array">Array to copy items to</param>
        public void CopyTo(NativeArray<T> array)
        {
            // Copies only the first Count items, bottom first.
            _unsafeBlock.CopyTo(array, _unsafeData.Data);
        }

        /// <summary>
        ///     Gets an item at the given index in the list without popping elements from the top of the stack
        /// </summary>
        /// <param name="index">Index of the item to retrieve</param>
        /// <param name="item">Target item to get</param>
        /// <returns>
        ///     <c>true</c> if getting is successful; <c>false</c> if index is out of bounds or stack doesn't contain
        ///     an item at the given index
        /// </returns>
        public bool TryGet(int index, out T item)
        {
            // Both checks are needed: the index must lie in the block and also below the current
            // count.
            if (_unsafeBlock.IsInRange(index) && _unsafeData.Data > index)
            {
                item = _unsafeBlock.Read(index);
                return true;
            }

            item = default;
            return false;
        }

        /// <summary>
        ///    Peeks a range of items from the at the given index from the back of the stack
        /// </summary>
        /// <param name="index">Index from the back of the stack</param>
        /// <param name="count">Counts of items to takeaway</param>
        /// <returns>Range of items taken from the stack </returns>
        public UnsafeMarkupWrapper<T> Peek(int index, int count)
        {
            // The index counts from the bottom of the block, and neither the index nor the count
            // is checked against Count.
            return _unsafeBlock.GetMarkupWrapper(index, count);
        }

        /// <summary>
        ///     Get the item of top of the stack without removing it from there
        /// </summary>
        /// <returns>Item of the stack at the top</returns>
        public T Peek()
        {
            // Unchecked. On an empty stack this reads index -1.
            return _unsafeBlock.Read(_unsafeData.Data - 1);
        }

        public T Peek(int index)
        {
            // Reads any slot of the block, including slots above Count.
            return _unsafeBlock.Read(index);
        }
    }
}
