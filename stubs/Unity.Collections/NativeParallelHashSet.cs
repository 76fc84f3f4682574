// Stand-in for Unity.Collections.NativeParallelHashSet<T>: a set in unmanaged memory; copies share the set.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;

namespace Unity.Collections
{
    [NativeContainer]
    public unsafe struct NativeParallelHashSet<T> : INativeDisposable, IEnumerable<T> where T : struct, IEquatable<T>
    {
        /// <summary>
        /// No AtomicSafetyHandle is kept, so Unity's job-safety checks are absent.
        /// </summary>
        internal HashMapData* m_Data;

        public NativeParallelHashSet(int capacity, Allocator allocator)
        {
            m_Data = HashMapCore<T, bool>.Create(capacity, allocator);
        }

        public bool IsCreated => m_Data != null;

        public bool IsEmpty => m_Data == null || m_Data->Count == 0;

        public int Count()
        {
            return m_Data->Count;
        }

        public int Capacity
        {
            get => m_Data->Capacity;
            set => HashMapCore<T, bool>.SetCapacity(m_Data, value);
        }

        public void Clear()
        {
            HashMapCore<T, bool>.Clear(m_Data);
        }

        public bool Add(T item)
        {
            return HashMapCore<T, bool>.TryAdd(m_Data, item, false);
        }

        public bool Remove(T item)
        {
            return HashMapCore<T, bool>.Remove(m_Data, item) != 0;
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
                throw new ObjectDisposedException("The NativeParallelHashSet is already disposed or was never created.");
            }
            HashMapCore<T, bool>.Destroy(m_Data);
            m_Data = null;
        }

        /// <summary>
        /// Disposes at once and returns inputDeps, whereas Unity schedules a dispose job and
        /// returns its handle.
        /// </summary>
        public JobHandle Dispose(JobHandle inputDeps)
        {
            Dispose();
            return inputDeps;
        }

        public ParallelWriter AsParallelWriter()
        {
            return new ParallelWriter { m_Data = m_Data };
        }

        public Enumerator GetEnumerator()
        {
            return new Enumerator { m_Data = m_Data, m_Cursor = HashMapCursor.Start };
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        [NativeContainer]
        [NativeContainerIsAtomicWriteOnly]
        public struct ParallelWriter
        {
            internal HashMapData* m_Data;

            /// <summary>
            /// Uses the same TryAdd as the set's own Add, without the separate concurrent path that
            /// Unity's writer has for adds from many jobs.
            /// </summary>
            public bool Add(T item)
            {
                return HashMapCore<T, bool>.TryAdd(m_Data, item, false);
            }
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
