/*
 * Queues values keyed by an index so that each index enters the queue only once until Clear. Add
 * marks the index in a NativeIndexedMarker and appends only when the previous mark was 0. Next
 * takes values from the front in insertion order.
 */
using System;
using Unity.Collections;

namespace Utility.NativeContainers
{
    public struct NativeUniqQueue<T> : IDisposable where T : unmanaged
    {
        NativeList<T> _queue;
        NativeIndexedMarker _marker;

        public bool IsCreated => _queue.IsCreated || _marker.IsCreated;
        public int Length => _queue.Capacity;

        public NativeUniqQueue(int length, Allocator allocator)
        {
            _queue = new NativeList<T>(length, allocator);
            _marker = new NativeIndexedMarker(length, allocator);
        }

        public void Dispose()
        {
            if (_queue.IsCreated) _queue.Dispose();
            if (_marker.IsCreated) _marker.Dispose();
        }

        public void Clear()
        {
            _queue.Clear();
            _marker.Clear();
        }

        public void Add(int index, T value)
        {
            // Indices outside 0 to Length-1 are ignored without error.
            if (index < 0 || index >= Length) return;
            // Next never resets marks, so after Add(3, a), Next and then Add(3, b), the value b is
            // still dropped until Clear.
            if (_marker.ExchangeMark(index, 1) != 0) return;
            _queue.Add(value);
        }

        public void Add(AddItem addItem)
        {
            Add(addItem.Index, addItem.Value);
        }

        public bool Next(out T value)
        {
            if (_queue.IsEmpty)
            {
                value = default;
                return false;
            }
            value = _queue[0];
            // RemoveAt(0) shifts the remaining items down, so each Next costs time in proportion
            // to the queue length.
            _queue.RemoveAt(0);
            return true;
        }
         
        public readonly struct AddItem
        {
            public readonly int Index;
            public readonly T Value;

            public AddItem(int index, T value)
            {
                Index = index;
                Value = value;
            }
        }
    }
}
