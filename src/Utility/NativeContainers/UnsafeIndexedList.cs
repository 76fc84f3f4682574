/*
 * Stores items in fixed slots whose indexes come from an index provider, with a parallel byte
 * block marking which slots are live (1) or free (0). Add takes an index, raises the flag and
 * writes the item; Remove lowers the flag and returns the index to the provider for reuse, leaving
 * the item bytes in place. Flag-checked reads (HasItem, TryGet, Set, ToNativeArray) skip free
 * slots, while Get reads the slot directly. The Atomic variants use the provider's interlocked
 * paths so several threads can add and remove at once. UnsafeIndexProvider hands out freed indexes
 * from a stack first and otherwise the next never-used index from a counter.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using Unity.Collections;
using Utility.NativeContainers.MemoryManagement;

namespace Utility.NativeContainers
{
    /// <summary>
    /// <para>Unsafe indexed list structure.</para>
    /// <see cref="NativeIndexedList{T}"/>
    /// </summary>
    public unsafe struct UnsafeIndexedList<T> where T : unmanaged
    {
        private UnsafeBlockWrapper<T> _itemBlock;
        /// <summary>
        /// One byte per slot; created clean, so every slot starts free.
        /// </summary>
        private UnsafeBlockWrapper<byte> _flagBlock;
        private UnsafeIndexProvider _itemIndexes;
        
        public int Capacity => _itemBlock.Length;
        public int Count => _itemIndexes.Count;


        /// <summary>
        /// True if any one of the three underlying blocks is allocated.
        /// </summary>
        public bool IsCreate => _itemBlock.IsCreated || _flagBlock.IsCreated || _itemIndexes.IsCreate;
        

        public static UnsafeIndexedList<T> CreateInternal(int capacity, Allocator allocator)
        {

            UnsafeBlockWrapper<byte> flagBlock = UnsafeBlockWrapper<byte>.CreateCleanInternal(capacity, allocator);
            
            var indexedList = new UnsafeIndexedList<T>
            {
                _itemBlock = UnsafeBlockWrapper<T>.CreateInternal(capacity, allocator),
                _flagBlock = flagBlock,
                _itemIndexes = UnsafeIndexProvider.CreateInternal(capacity, allocator),
            };

            return indexedList;
        }
        
        public static void Destroy(ref UnsafeIndexedList<T> indexedList, Allocator allocator)
        {
            UnsafeBlockWrapper<T>.Destroy(ref indexedList._itemBlock, allocator);
            UnsafeBlockWrapper<byte>.Destroy(ref indexedList._flagBlock, allocator);
            UnsafeIndexProvider.Destroy(ref indexedList._itemIndexes, allocator);
        }
        
        /// <summary>
        /// Resizes all three parts together, so indexes the provider hands out stay within both the
        /// item and the flag block.
        /// </summary>
        internal void Resize(int capacity, Allocator allocator)
        {
            _itemIndexes.Resize(capacity, allocator);
            _itemBlock.Resize(capacity, allocator, true);
            _flagBlock.Resize(capacity, allocator, true);
        }

        internal int Add(T item)
        {
            // A freed index is reused before a new one: after adding at 0, 1 and 2 and then
            // removing 1, the next Add returns 1.
            int index = _itemIndexes.Pop();
            _flagBlock.Write(index, 1);
            _itemBlock.Write(index, item);
            return index;
        }
        
        internal int AtomicAdd(T item)
        {
            int index = _itemIndexes.AtomicPop();
            _flagBlock.Write(index, 1);
            _itemBlock.Write(index, item);
            return index;
        }

        /// <summary>
        /// The item bytes stay in the slot, so Get on a removed index still returns the last value
        /// written; use HasItem or TryGet when the slot may be free.
        /// </summary>
        internal void Remove(int index)
        {
            _flagBlock.Write(index, 0);
            _itemIndexes.Push(index);
        }
        
        internal void AtomicRemove(int index)
        {
            _flagBlock.Write(index, 0);
            _itemIndexes.AtomicPush(index);
        }

        /// <summary>
        /// Lowers every flag and resets the provider so indexes start at 0 again; item bytes are
        /// left untouched but cannot be reached through flag-checked reads.
        /// </summary>
        internal void Clear()
        {
            _flagBlock.Clear();
            _itemIndexes.Clear();
        }

        internal bool HasItem(int index)
        {
            return _flagBlock.Read(index) != 0;
        }
        
        internal T Get(int index)
        {
            return _itemBlock.Read(index);
        }
        
        internal bool TryGet(int index, out T item)
        {
            if (_flagBlock.Read(index) != 0)
            {
                item = _itemBlock.Read(index);
                return true;
            }

            item = default;
            return false;
        }

        /// <summary>
        /// Overwrites only live slots and returns false for a free one, so it never brings a
        /// removed index back.
        /// </summary>
        internal bool Set(T item, int index)
        {
            if (_flagBlock.Read(index) == 0)
            {
                return false;
            }

            _itemBlock.Write(index, item);
            return true;
        }
        
        internal NativeArray<T> ToNativeArray(Allocator allocator)
        {
            _itemBlock.CheckPointer();
            _itemBlock.CheckMemoryBlock();
            _flagBlock.CheckPointer();
            _flagBlock.CheckMemoryBlock();
            
            int count = Count;
            // An empty list returns a default, uncreated array rather than a zero-length one.
            if (count <= 0)
            {
                return default;
            }

            int i = 0;
            NativeArray<T> itemArray = new NativeArray<T>(count, allocator);
            
            // iterate at item indexes providence. it contains all indexes including removed elements
            for (int index = 0, iteratedCount = _itemIndexes.MaxIndex; index < iteratedCount; index++)
            {
                // check if item was removed
                if (_flagBlock.Read(index) != 0)
                {
                    itemArray[i++] = _itemBlock.Read(index);
                }

                // stop when indexed all items (do not iterate at removed items (free space in indexed list))
                if (i >= count)
                {
                    break;
                }
            }
            
            return itemArray;
        }
    }
    
    
    /// <summary>
    /// <para>Provides unordered unsafe indexes collection store. Thread-safe.</para>
    /// <para><b>Attention:</b> provides only indexes not values.</para>
    /// </summary>
    public unsafe struct UnsafeIndexProvider
    {
        private UnsafeStack<int> _indexStack;
        private UnsafeDataWrapper<int> _unsafeData;
        
        /// <summary>
        /// Indexes ever handed out minus those waiting for reuse; for example, a counter of 5 with
        /// 2 indexes on the stack gives 3.
        /// </summary>
        public int Count => _unsafeData.Data - _indexStack.Count;
        /// <summary>
        /// The counter doubles as the exclusive upper bound of every index handed out so far.
        /// </summary>
        public int MaxIndex => _unsafeData.Data;

        public bool IsCreate => _indexStack.IsCreated || _unsafeData.IsCreated;
        
        public static UnsafeIndexProvider CreateInternal(int capacity, Allocator allocator)
        {
            UnsafeIndexProvider provider = new UnsafeIndexProvider
            {
                _indexStack = UnsafeStack<int>.CreateInternal(capacity, allocator),
                _unsafeData = UnsafeDataWrapper<int>.Create(allocator),
            };

            return provider;
        }
        
        public static void Destroy(ref UnsafeIndexProvider provider, Allocator allocator)
        {
            UnsafeStack<int>.Destroy(ref provider._indexStack, allocator);
            UnsafeDataWrapper<int>.Destroy(ref provider._unsafeData, allocator);
        }

        public void Resize(int capacity, Allocator allocator)
        {
            // Only the free-index stack grows; the counter and the indexes already handed out are
            // kept.
            _indexStack.Resize(capacity, allocator);
        }

        public int Pop()
        {
            if (_indexStack.TryPop(out int index))
            {
                return index;
            }

            // Post-increment returns the current counter value as the new index and then advances
            // it.
            return _unsafeData.Data++;
        }

        public int AtomicPop()
        {
            if (_indexStack.TryAtomicPop(out int index))
            {
                return index;
            }

            // Interlocked.Increment returns the value after the increment, so subtracting 1 yields
            // the claimed index, matching Pop.
            return Interlocked.Increment(ref _unsafeData.Data) - 1;
        }

        public void Push(int index)
        {
            _indexStack.Push(index);
        }

        public void AtomicPush(int index)
        {
            _indexStack.TryAtomicPush(index);
        }

        /// <summary>
        /// Forgets every handed-out and freed index, so indexes start again from 0.
        /// </summary>
        public void Clear()
        {
            _indexStack.Clear();
            _unsafeData.Data = 0;
        }
    }
}
