using Unity.Collections;
using System.Threading;
using Utility.NativeContainers.MemoryManagement;

namespace Utility.NativeContainers
{
    /// <summary>
    /// Holds one int mark per index, zeroed when created. The plain exchange methods read and then
    /// write without synchronization, while AtomicCompareExchangeMark uses Interlocked so
    /// concurrent callers can race to claim an index and exactly one of them wins.
    /// </summary>
    public unsafe struct UnsafeIndexedMarker
    {
        private UnsafeBlockWrapper<int> _unsafeBlock;

        internal int Length => _unsafeBlock.Length;
        public bool IsCreated => _unsafeBlock.IsCreated;


        public static UnsafeIndexedMarker CreateInternal(int length, Allocator allocator)
        {
            var unsafeBlock = UnsafeBlockWrapper<int>.CreateInternal(length, allocator);
            // Zeroing makes 0 the starting mark of every index, so a compare-exchange with
            // comparand 0 claims an untouched slot.
            unsafeBlock.Clear();
            
            UnsafeIndexedMarker indexedMarker = new UnsafeIndexedMarker
            {
                _unsafeBlock = unsafeBlock,
            };
            
            return indexedMarker;
        }
        
        public static void Destroy(ref UnsafeIndexedMarker marker, Allocator allocator)
        {
            UnsafeBlockWrapper<int>.Destroy(ref marker._unsafeBlock, allocator);
        }
        
        /// <summary>
        /// Follows the Interlocked.CompareExchange contract: the return equals comparand only if
        /// the mark was written. With mark 7 and comparand 0, a slot holding 0 becomes 7 and
        /// returns 0, while a slot holding 3 is left unchanged and returns 3.
        /// </summary>
        public int CompareExchangeMark(int index, int mark, int comparand)
        {
            _unsafeBlock.CheckPointer();
            _unsafeBlock.CheckMemoryBlock();
            _unsafeBlock.CheckIndex(index);
            
            int current = _unsafeBlock.Read(index);
            
            if (current == comparand)
            {
                _unsafeBlock.Write(index, mark);
                return comparand;
            }

            return current;
        }

        /// <summary>
        /// Writes the new mark unconditionally and returns the one it replaced.
        /// </summary>
        public int ExchangeMark(int index, int mark)
        {
            _unsafeBlock.CheckPointer();
            _unsafeBlock.CheckMemoryBlock();
            _unsafeBlock.CheckIndex(index);
            
            int current = _unsafeBlock.Read(index);
            _unsafeBlock.Write(index, mark);
            
            return current;
        }
        
        public int Get(int index)
        {
            _unsafeBlock.CheckPointer();
            _unsafeBlock.CheckMemoryBlock();
            _unsafeBlock.CheckIndex(index);
            
            return _unsafeBlock.Read(index);
        }

        public int AtomicCompareExchangeMark(int index, int mark, int comparand)
        {
            _unsafeBlock.CheckPointer();
            _unsafeBlock.CheckMemoryBlock();
            _unsafeBlock.CheckIndex(index);
            
            // ReadRef yields a reference into the block, so the interlocked operation acts on the
            // stored int itself rather than on a copy.
            return Interlocked.CompareExchange(ref _unsafeBlock.ReadRef(index), mark, comparand);
        }

        public void Clear()
        {
            _unsafeBlock.CheckPointer();
            _unsafeBlock.CheckMemoryBlock();
            _unsafeBlock.Clear();
        }

        public void Resize(int length, Allocator allocator)
        {
            _unsafeBlock.CheckPointer();
            _unsafeBlock.CheckMemoryBlock();
            _unsafeBlock.Resize(length, allocator, true);
        }
    }
}
