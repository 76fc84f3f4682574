/*
 * Keeps an int count per uniform index plus a running total, both in native memory, and updates
 * both on each change. The plain methods suit a single writer. The Atomic methods use Interlocked
 * on the cell and on the total, but as two separate steps, so a reader can see one change without
 * the other. Because both fields are pointer-backed wrappers, copies of this struct share the same
 * counts.
 */
using System.Threading;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Utility.NativeContainers.MemoryManagement;

namespace Utility.NativeContainers.UniformContainers
{
    public struct UnsafeUniformCounter
    {
        private UnsafeBlockWrapper<int> _countBlock;
        /// <summary>
        /// The total lives in native memory too, so every copy of the counter sees the same value.
        /// </summary>
        private UnsafeDataWrapper<int> _totalCountData;
        
        public int Length => _countBlock.Length;
        public bool IsCreated => _countBlock.IsCreated;
        /// <summary>
        /// This is the sum of the recorded changes, not a recount of the cells. Set and Resize
        /// leave it unchanged, so after them it can differ from the sum of the cells.
        /// </summary>
        public int TotalCount => _totalCountData.Data;
        
        public static UnsafeUniformCounter CreateInternal(int length, Allocator allocator)
        {
            var countBlock = UnsafeBlockWrapper<int>.CreateInternal(length, allocator);
            // CreateInternal does not clear the buffer, so the cells are zeroed here.
            countBlock.Clear();
            
            return new UnsafeUniformCounter
            {
                _countBlock = countBlock,
                _totalCountData = UnsafeDataWrapper<int>.Create(allocator)
            };
        }

        public static void Destroy(ref UnsafeUniformCounter uniformCounter, Allocator allocator)
        {
            UnsafeBlockWrapper<int>.Destroy(ref uniformCounter._countBlock, allocator);
            UnsafeDataWrapper<int>.Destroy(ref uniformCounter._totalCountData, allocator);
        }
        
        /// <summary>
        /// With withCopy set, counts up to the smaller of the old and new lengths are kept.
        /// </summary>
        public void Resize(int length, Allocator allocator, bool withCopy = true)
        {
            _countBlock.Resize(length, allocator, withCopy);
        }

        /// <summary>
        /// Every cell and the total back to 0.
        /// </summary>
        public void Clear()
        {
            _countBlock.Clear();
            _totalCountData.Data = 0;
        }
        

        /// <summary>
        /// The post-increment returns the cell's value before the change, so a cell at 4 returns 4
        /// and becomes 5. AtomicIncrement returns the new value instead.
        /// </summary>
        internal int Increment(int uniformIndex)
        {
            _countBlock.CheckPointer();
            _countBlock.CheckMemoryBlock();
            
            _totalCountData.Data++;
            return _countBlock.ReadRef(uniformIndex)++;
        }
        
        /// <summary>
        /// Returns the value before the change, as Increment does.
        /// </summary>
        internal int Decrement(int uniformIndex)
        {
            _countBlock.CheckPointer();
            _countBlock.CheckMemoryBlock();
            
            _totalCountData.Data--;
            return _countBlock.ReadRef(uniformIndex)--;
        }

        /// <summary>
        /// The compound assignment returns the new cell value. For example, a cell at 3 with count
        /// 2 returns 5. count may be negative.
        /// </summary>
        public int Add(int uniformIndex, int count)
        {
            _countBlock.CheckPointer();
            _countBlock.CheckMemoryBlock();
            
            _totalCountData.Data += count;
            return _countBlock.ReadRef(uniformIndex) += count;
        }
        
        /// <summary>
        /// Interlocked returns the new value, so a cell at 4 returns 5.
        /// </summary>
        internal int AtomicIncrement(int uniformIndex)
        {
            _countBlock.CheckPointer();
            _countBlock.CheckMemoryBlock();

            Interlocked.Increment(ref _totalCountData.Data);
            return Interlocked.Increment(ref _countBlock.ReadRef(uniformIndex));
        }
        
        internal int AtomicAdd(int uniformIndex, int count)
        {
            _countBlock.CheckPointer();
            _countBlock.CheckMemoryBlock();

            Interlocked.Add(ref _totalCountData.Data, count);
            return Interlocked.Add(ref _countBlock.ReadRef(uniformIndex), count);
        }
        
        internal int AtomicDecrement(int uniformIndex)
        {
            _countBlock.CheckPointer();
            _countBlock.CheckMemoryBlock();

            Interlocked.Decrement(ref _totalCountData.Data);
            return Interlocked.Decrement(ref _countBlock.ReadRef(uniformIndex));
        }

        internal int Get(int uniformIndex)
        {
            _countBlock.CheckPointer();
            _countBlock.CheckMemoryBlock();
            
            return _countBlock.Read(uniformIndex);
        }

        /// <summary>
        /// Only the cell is written, and the total is left as it was.
        /// </summary>
        internal void Set(int uniformIndex, int count)
        {
            _countBlock.CheckPointer();
            _countBlock.CheckMemoryBlock();
            
            _countBlock.Write(uniformIndex, count);
        }

    }
}
