// Stand-in for Unity.Collections.NativeParallelHashMap<TKey,TValue>: a key-value map in unmanaged memory; copies share the map.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;

namespace Unity.Collections
{
    [NativeContainer]
    public unsafe struct NativeParallelHashMap<TKey, TValue> : INativeDisposable
        where TKey : struct, IEquatable<TKey>
        where TValue : struct
    {
        /// <summary>
        /// Only the data pointer is held, with no AtomicSafetyHandle, so none of the job-system
        /// access and use-after-dispose checks that Unity makes when collection checks are on take
        /// place.
        /// </summary>
        internal HashMapData* m_Data;

        public NativeParallelHashMap(int capacity, Allocator allocator)
        {
            m_Data = HashMapCore<TKey, TValue>.Create(capacity, allocator);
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
            set => HashMapCore<TKey, TValue>.SetCapacity(m_Data, value);
        }

        public TValue this[TKey key]
        {
            get => HashMapCore<TKey, TValue>.Get(m_Data, key);
            set => HashMapCore<TKey, TValue>.Set(m_Data, key, value);
        }

        public void Clear()
        {
            HashMapCore<TKey, TValue>.Clear(m_Data);
        }

        public bool TryAdd(TKey key, TValue item)
        {
            return HashMapCore<TKey, TValue>.TryAdd(m_Data, key, item);
        }

        public void Add(TKey key, TValue item)
        {
            if (!HashMapCore<TKey, TValue>.TryAdd(m_Data, key, item))
            {
                throw new ArgumentException($"An item with the same key has already been added: {key}");
            }
        }

        public bool Remove(TKey key)
        {
            return HashMapCore<TKey, TValue>.Remove(m_Data, key) != 0;
        }

        public bool TryGetValue(TKey key, out TValue item)
        {
            return HashMapCore<TKey, TValue>.TryGetValue(m_Data, key, out item);
        }

        public bool ContainsKey(TKey key)
        {
            return HashMapCore<TKey, TValue>.Find(m_Data, key) != -1;
        }

        public NativeArray<TKey> GetKeyArray(Allocator allocator)
        {
            return HashMapCore<TKey, TValue>.GetKeyArray(m_Data, allocator);
        }

        public NativeArray<TValue> GetValueArray(Allocator allocator)
        {
            return HashMapCore<TKey, TValue>.GetValueArray(m_Data, allocator);
        }

        public NativeKeyValueArrays<TKey, TValue> GetKeyValueArrays(Allocator allocator)
        {
            return HashMapCore<TKey, TValue>.GetKeyValueArrays(m_Data, allocator);
        }

        public void Dispose()
        {
            if (m_Data == null)
            {
                throw new ObjectDisposedException("The NativeParallelHashMap is already disposed or was never created.");
            }
            HashMapCore<TKey, TValue>.Destroy(m_Data);
            m_Data = null;
        }

        /// <summary>
        /// Disposes at once and hands back inputDeps, whereas Unity schedules a dispose job after
        /// inputDeps and returns that job's handle.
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

        [NativeContainer]
        [NativeContainerIsAtomicWriteOnly]
        public struct ParallelWriter
        {
            internal HashMapData* m_Data;

            /// <summary>
            /// Uses the same TryAdd as the map itself, with no separate concurrent path like the
            /// one in Unity's writer.
            /// </summary>
            public bool TryAdd(TKey key, TValue item)
            {
                return HashMapCore<TKey, TValue>.TryAdd(m_Data, key, item);
            }
        }

        public struct Enumerator : IEnumerator<KeyValue<TKey, TValue>>
        {
            internal HashMapData* m_Data;
            internal HashMapCursor m_Cursor;

            public bool MoveNext()
            {
                return HashMapCore<TKey, TValue>.MoveNext(m_Data, ref m_Cursor);
            }

            public void Reset()
            {
                m_Cursor = HashMapCursor.Start;
            }

            public KeyValue<TKey, TValue> Current => new KeyValue<TKey, TValue>(m_Data, m_Cursor.Entry);

            object IEnumerator.Current => Current;

            public void Dispose()
            {
            }
        }
    }
}
