/*
 * Keeps an integer mark per index, with exchange and compare-exchange operations that return a
 * mark, and a parallel writer that uses their atomic forms. Jobs call TryMark to claim an index:
 * it asks for mark 1 where the mark is 0 and reports success when the call returns 0.
 * NativeUniqQueue uses ExchangeMark in a similar way to drop repeated indices.
 */
using System;
using Attributes;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Utility.NativeContainers
{
    [NativeContainer]
    public struct NativeIndexedMarker : IDisposable
    {
        Allocator _allocator;
        UnsafeIndexedMarker m_IndexedMarker;

        public bool IsCreated => m_IndexedMarker.IsCreated;
        public int Length => m_IndexedMarker.Length;

        public NativeIndexedMarker(int length, Allocator allocator)
        {
            _allocator = allocator;
            m_IndexedMarker = UnsafeIndexedMarker.CreateInternal(length, allocator);
        }

        [ExcludeFromDocs]
        public void Dispose()
        {
            UnsafeIndexedMarker.Destroy(ref m_IndexedMarker, _allocator);

            _allocator = Allocator.None;
        }

        public void Resize(int lenght)
        {
            m_IndexedMarker.Resize(lenght, _allocator);
        }

        public int CompareExchangeMark(int index, int mark, int comparand)
        {
            return m_IndexedMarker.CompareExchangeMark(index, mark, comparand);
        }

        public int ExchangeMark(int index, int mark)
        {
            return m_IndexedMarker.ExchangeMark(index, mark);
        }

        public int Get(int index)
        {
            return m_IndexedMarker.Get(index);
        }

        public void Clear()
        {
            m_IndexedMarker.Clear();
        }

        public ParallelWriter AsParallelWriter()
        {
            return new ParallelWriter { m_IndexedMarker = m_IndexedMarker };
        }

        [NativeContainerIsAtomicWriteOnly]
        public struct ParallelWriter
        {
            internal UnsafeIndexedMarker m_IndexedMarker;

            public int CompareExchangeMark(int index, int mark, int comparand)
            {
                return m_IndexedMarker.AtomicCompareExchangeMark(index, mark, comparand);
            }

            public bool TryMark(int index)
            {
                // For example, on a cleared marker two workers calling TryMark(7) both ask to
                // change 0 to 1. The one whose call returns the prior 0 gets true, and the mark
                // already set to 1 makes the other one false.
                return m_IndexedMarker.AtomicCompareExchangeMark(index, 1, 0) == 0;
            }
        }
    }
}
