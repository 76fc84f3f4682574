/*
 * Gives each worker thread its own slice of one unmanaged collector, so jobs can write without
 * sharing a write position. GetCollector wraps the slice for a given thread index and optional
 * count. The wrapper's Count, IsFull and IsEmpty report on that slice, and its Markup plus Count
 * can be passed on, for example to the NativeStack ParallelPushWriter.Push overload that takes a
 * markup and a count. Dispose releases the whole collector in one call.
 */
using System;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using Utility.NativeContainers.MemoryManagement;

namespace Utility.NativeContainers
{
    /// <summary>
    /// Container for parallel writing , each thread gets their own collector
    /// </summary>
    [NativeContainer]
    public struct NativeThreadCollector<T> : IDisposable
        where T : unmanaged
    {
        UnsafeThreadCollector<T> _collector;

        public bool IsCreated => _collector.IsCreated;

        public NativeThreadCollector(int perThreadCapacity, Allocator allocator)
        {
            _collector = UnsafeThreadCollector<T>.Create(perThreadCapacity, allocator);
        }

        public void Dispose()
        {
            UnsafeThreadCollector<T>.Destroy(ref _collector);
        }

        public Collector GetCollector(int threadIndex, int count = 0)
        {
            return new Collector(_collector.GetThreadCollector(threadIndex, count));
        }

        public struct Collector
        {
            UnsafeThreadCollector<T>.ThreadCollector _collector;
            public int Count => _collector.Count;
            public bool IsFull => _collector.IsFull;
            public bool IsEmpty => _collector.IsEmpty;
            public UnsafeMarkupWrapper<T> Markup => _collector.Markup;

            public Collector(UnsafeThreadCollector<T>.ThreadCollector collector)
            {
                _collector = collector;
            }

            public void Write(T item)
            {
                _collector.Write(item);
            }
        }
    }
}
