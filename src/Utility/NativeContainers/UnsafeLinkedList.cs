/*
 * Keeps a doubly linked list whose nodes, and each node's value, are separate allocations from the
 * allocator passed by the caller; the struct holds only pointers to the first and last nodes.
 * AddFirst and AddLast allocate a node and link it at one end, Item wraps a node pointer for
 * reading, writing and walking in either direction, and Destroy walks from the first node, freeing
 * every value and node before nulling both ends. The same allocator must be passed to the add
 * methods and to Destroy.
 */
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Utility.NativeContainers.MemoryManagement;

namespace Utility.NativeContainers
{
    public unsafe struct UnsafeLinkedList<T> where T : unmanaged
    {
        [NativeDisableUnsafePtrRestriction]
        private ItemData* _firstItemData;
        [NativeDisableUnsafePtrRestriction]
        private ItemData* _lastItemData;
        
        
        /// <summary>
        /// The non-short-circuit &amp; tests both ends; an empty list has both pointers null, so
        /// this is true only once something has been added.
        /// </summary>
        public readonly bool HasItems => _firstItemData != null & _lastItemData != null;
        
        public static void Destroy(ref UnsafeLinkedList<T> linkedList, Allocator allocator)
        {
            if (!linkedList.HasItems)
            {
                return;
            }
            
            ItemData* currentItemData = linkedList._firstItemData;

            while (currentItemData != null)
            {
                // The current node is kept in its own pointer and Next is read before the node is
                // freed, so the walk never touches freed memory.
                ItemData* next = currentItemData;
                currentItemData = currentItemData->Next;

                ItemData.Deallocate(next, allocator);
            }

            // Nulling both ends makes HasItems false, so a second Destroy returns at once.
            linkedList._firstItemData = null;
            linkedList._lastItemData = null;
        }
        
        public readonly Item GetFirstItem()
        {
            // On an empty list the returned Item has IsCreated false; check it before calling
            // GetValue.
            return new Item(_firstItemData);
        }
        
        public readonly Item GetLastItem()
        {
            return new Item(_lastItemData);
        }
        
        public void AddLast(T item, Allocator allocator)
        {
            ItemData* newItemData = ItemData.AllocateItemData(item, allocator);

            // The first node becomes both ends, so it needs no links.
            if (_lastItemData == null)
            {
                _firstItemData = newItemData;
                _lastItemData = newItemData;
                return;
            }
            
            // The new node is linked both ways to the old tail before becoming the new tail.
            _lastItemData->Next = newItemData;
            newItemData->Previous = _lastItemData;
            _lastItemData = newItemData;
        }
        
        public void AddFirst(T item, Allocator allocator)
        {
            ItemData* newItemData = ItemData.AllocateItemData(item, allocator);
            
            if (_firstItemData == null)
            {
                _firstItemData = newItemData;
                _lastItemData = newItemData;
                return;
            }
            
            // Mirror of AddLast: the old head points back to the new node, which then becomes the
            // head.
            _firstItemData->Previous = newItemData;
            newItemData->Next = _firstItemData;
            _firstItemData = newItemData;
        }

        private void CheckPointers()
        {
        }



        /// <summary>
        /// Copying an Item copies only the node pointer, so SetValue through any copy changes the
        /// single stored value.
        /// </summary>
        public readonly struct Item
        {
            [NativeDisableUnsafePtrRestriction]
            private readonly ItemData* _itemData;


            public readonly bool IsCreated => _itemData != null;
            

            internal Item(ItemData* itemData)
            {
                _itemData = itemData;
            }
            
            public readonly T GetValue()
            {
                return *_itemData->Value;
            }
            
            public void SetValue(T value)
            {
                *_itemData->Value = value;
            }
            
            public readonly bool HasNext()
            {
                return _itemData->Next != null;
            }
            
            public readonly bool HasPrevious()
            {
                return _itemData->Previous != null;
            }
            
            public readonly Item GetNext()
            {
                return new Item(_itemData->Next);
            }
            
            public readonly Item GetPrevious()
            {
                return new Item(_itemData->Previous);
            }

            private void CheckPointer()
            {
            }
            
            private void CheckValue()
            {
            }

            private void CheckNext()
            {
            }
            
            private void CheckPrevious()
            {
            }
        }

        internal struct ItemData
        {
            internal T* Value;

            internal ItemData* Next;
            internal ItemData* Previous;

            internal static ItemData* AllocateItemData(T item, Allocator allocator)
            {
                // The node is cleared on allocation, so Next and Previous start null; AddFirst and
                // AddLast set only one link on a new node and rely on the other staying null as
                // the end marker.
                ItemData* newItemData = UnsafeMemoryExtensions.AllocateClean<ItemData>(allocator);
                newItemData->Value = UnsafeMemoryExtensions.Allocate<T>(allocator);
                *newItemData->Value = item;
                
                return newItemData;
            }

            internal static void Deallocate(ItemData* itemData, Allocator allocator)
            {
                // The value is freed while the node is still valid, since its pointer is read from
                // the node.
                UnsafeUtility.FreeTracked(itemData->Value, allocator);
                UnsafeUtility.FreeTracked(itemData, allocator);
            }
        }
    }
}
