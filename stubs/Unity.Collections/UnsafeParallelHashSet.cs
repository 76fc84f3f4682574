// Stand-in for Unity.Collections.LowLevel.Unsafe.UnsafeParallelHashSet<T>: a set in unmanaged memory; copies share the set.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Collections.LowLevel.Unsafe
{
    /// <summary>
    /// Lacks Remove, Count, IsEmpty and AsParallelWriter, which Unity's UnsafeParallelHashSet
    /// provides.
    /// </summary>
    public unsafe struct UnsafeParallelHashSet<T> : IDisposable where T : struct, IEquatable<T>
    {
        internal HashMapData* m_Data;

        public UnsafeParallelHashSet(int capacity, Allocator allocator)
        {
            m_Data = HashMapCore<T, bool>.Create(capacity, allocator);
        }

        public bool IsCreated => m_Data != null;

        public void Clear()
        {
            HashMapCore<T, bool>.Clear(m_Data);
        }

        public bool Add(T item)
        {
            return HashMapCore<T, bool>.TryAdd(m_Data, item, false);
        }

        public bool Contains(T item)
        {
            return HashMapCore<T, bool>.Find(m_Data, item) != -1;
        }

        public NativeArray<T> ToNativeArray(Allocator allocator)
        {
            return HashMapCore<T, bool>.GetKeyArray(m_Data, allocator);
        }

        public void Dispose()
        {
            if (m_Data == null)
            {
                throw new ObjectDisposedException("The UnsafeParallelHashSet is already disposed or was never created.");
            }
            HashMapCore<T, bool>.Destroy(m_Data);
            m_Data = null;
        }

        public Enumerator GetEnumerator()
        {
            return new Enumerator { m_Data = m_Data, m_Cursor = HashMapCursor.Start };
        }

        public struct Enumerator : IEnumerator<T>
        {
            internal HashMapData* m_Data;
            internal HashMapCursor m_Cursor;

            public bool MoveNext()
            {
                return HashMapCore<T, bool>.MoveNext(m_Data, ref m_Cursor);
            }

            public void Reset()
            {
                m_Cursor = HashMapCursor.Start;
            }

            public T Current => HashMapCore<T, bool>.ReadKey(m_Data, m_Cursor.Entry);

            object IEnumerator.Current => Current;

            public void Dispose()
            {
            }
        }
    }
}
