/*
 * Keeps a stack of int indexes that holds any index at most once by pairing an UnsafeStack with a
 * per-index marker. A push first moves the index's mark from 0 to 1 and pushes only if the mark
 * was 0. A pop clears the popped index's mark so it can be pushed again. Indexes double as marker
 * positions, so they must lie within 0 to capacity-1, and Resize and Clear act on both parts
 * together.
 */
using Unity.Collections;
using Utility.NativeContainers.UniformContainers;

namespace Utility.NativeContainers
{
    internal struct UnsafeUniqIndexStack
    {
        private UnsafeStack<int> _unsafeStack;
        /// <summary>
        /// One mark per index, set to 1 while that index is on the stack.
        /// </summary>
        private UnsafeIndexedMarker _indexMarker;
        
        internal int Capacity
        {
            get { return _unsafeStack.Capacity; }
        }
        
        public bool IsCreated
        {
            get { return _unsafeStack.IsCreated || _indexMarker.IsCreated; }
        }

        public UnsafeStack<int> Stack
        {
            get { return _unsafeStack; }
        }
        
        
        
        public static UnsafeUniqIndexStack CreateInternal(int capacity, Allocator allocator)
        {
            UnsafeUniqIndexStack uniqIndexStack = new UnsafeUniqIndexStack();

            uniqIndexStack._unsafeStack = UnsafeStack<int>.CreateInternal(capacity, allocator);
            uniqIndexStack._indexMarker = UnsafeIndexedMarker.CreateInternal(capacity, allocator);
            
            return uniqIndexStack;
        }

        public static void Destroy(ref UnsafeUniqIndexStack uniqIndexStack, Allocator allocator)
        {
            UnsafeStack<int>.Destroy(ref uniqIndexStack._unsafeStack, allocator);
            UnsafeIndexedMarker.Destroy(ref uniqIndexStack._indexMarker, allocator);
        }

        internal void Clear()
        {
            _unsafeStack.Clear();
            _indexMarker.Clear();
        }

        internal void Resize(int capacity, Allocator allocator)
        {
            _unsafeStack.Resize(capacity, allocator);
            // Both parts are resized together so the marker still covers every index the stack can
            // hold.
            _indexMarker.Resize(capacity, allocator);
        }
        
        internal bool TryPush(int index)
        {
            // The stack push is tried only when the mark was 0; pushing 5 twice makes the second
            // call see mark 1 and return false.
            return _indexMarker.CompareExchangeMark(index, 1, 0) == 0 && _unsafeStack.TryPush(index);
        }

        internal bool TryAtomicPush(int index)
        {
            // The atomic compare-exchange lets only one of several concurrent pushes of the same
            // index win the mark.
            return _indexMarker.AtomicCompareExchangeMark(index, 1, 0) == 0 && _unsafeStack.TryAtomicPush(index);
        }

        internal bool TryPop(out int index)
        {
            bool popSuccessed = _unsafeStack.TryPop(out index);
            if(popSuccessed)
                _indexMarker.ExchangeMark(index, 0);
            
            return popSuccessed;
        }

        internal bool TryAtomicPop(out int index)
        {
            bool popSuccessed = _unsafeStack.TryAtomicPop(out index);
            if(popSuccessed)
                _indexMarker.ExchangeMark(index, 0);
            
            return popSuccessed;
        }
    }
}
