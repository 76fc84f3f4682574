// Stand-in for Unity.Collections.NativeParallelMultiHashMap<TKey,TValue>: several values per key in unmanaged memory; copies share the map.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Collections
{
    /// <summary>
    /// Implements only IDisposable, so there is no Dispose(JobHandle) overload as on Unity's map,
    /// which is an INativeDisposable.
    /// </summary>
    [NativeContainer]
    public unsafe struct NativeParallelMultiHashMap<TKey, TValue> : IDisposable
        where TKey : struct, IEquatable<TKey>
        where TValue : struct
    {
        /// <summary>
        /// Only the pointer is held, with no AtomicSafetyHandle, so Unity's job-safety checks never
        /// run.
        /// </summary>
        internal HashMapData* m_Data;

        public NativeParallelMultiHashMap(int capacity, Allocator allocator)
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

        public void Clear()
        {
            HashMapCore<TKey, TValue>.Clear(m_Data);
        }

        public void Add(TKey key, TValue item)
        {
            HashMapCore<TKey, TValue>.AddEntry(m_Data, key, item);
        }

        public int Remove(TKey key)
        {
            return HashMapCore<TKey, TValue>.Remove(m_Data, key);
        }

        public void Remove(NativeParallelMultiHashMapIterator<TKey> it)
        {
            HashMapCore<TKey, TValue>.RemoveEntry(m_Data, it.EntryIndex);
        }

        /// <summary>Removes every entry that holds both the key and the value.</summary>
        public void Remove<TValueEQ>(TKey key, TValueEQ value)
            where TValueEQ : struct, IEquatable<TValueEQ>
        {
            // The iterator already points past an entry when it is handed out, so removing that
            // entry does not break the walk.
            for (bool found = TryGetFirstValue(key, out TValue item, out var it); found; found = TryGetNextValue(out item, ref it))
            {
                if (value.Equals((TValueEQ)(object)item))
                {
                    Remove(it);
                }
            }
        }

        public bool TryGetFirstValue(TKey key, out TValue item, out NativeParallelMultiHashMapIterator<TKey> it)
        {
            return HashMapCore<TKey, TValue>.TryGetFirstValue(m_Data, key, out item, out it);
        }

        public bool TryGetNextValue(out TValue item, ref NativeParallelMultiHashMapIterator<TKey> it)
        {
            return HashMapCore<TKey, TValue>.TryGetNextValue(m_Data, out item, ref it);
        }

        public bool ContainsKey(TKey key)
        {
            return HashMapCore<TKey, TValue>.Find(m_Data, key) != -1;
        }

        public int CountValuesForKey(TKey key)
        {
            return HashMapCore<TKey, TValue>.CountValuesForKey(m_Data, key);
        }

        public bool SetValue(TValue item, NativeParallelMultiHashMapIterator<TKey> it)
        {
            if (it.EntryIndex < 0 || it.EntryIndex >= m_Data->Used)
            {
                return false;
            }
            HashMapCore<TKey, TValue>.ValueAt(m_Data, it.EntryIndex) = item;
            return true;
        }

        public NativeArray<TKey> GetKeyArray(Allocator allocator)
        {
            return HashMapCore<TKey, TValue>.GetKeyArray(m_Data, allocator);
        }

        public NativeKeyValueArrays<TKey, TValue> GetKeyValueArrays(Allocator allocator)
        {
            return HashMapCore<TKey, TValue>.GetKeyValueArrays(m_Data, allocator);
        }

        public Enumerator GetValuesForKey(TKey key)
        {
            return new Enumerator { m_Data = m_Data, m_Key = key, m_IsFirst = true };
        }

        public void Dispose()
        {
            if (m_Data == null)
            {
                throw new ObjectDisposedException("The NativeParallelMultiHashMap is already disposed or was never created.");
            }
            HashMapCore<TKey, TValue>.Destroy(m_Data);
            m_Data = null;
        }

        public ParallelWriter AsParallelWriter()
        {
            return new ParallelWriter { m_Data = m_Data };
        }

        public KeyValueEnumerator GetEnumerator()
        {
            return new KeyValueEnumerator { m_Data = m_Data, m_Cursor = HashMapCursor.Start };
        }

        [NativeContainer]
        [NativeContainerIsAtomicWriteOnly]
        public struct ParallelWriter
        {
            internal HashMapData* m_Data;

            public void Add(TKey key, TValue item)
            {
                // Calls the same AddEntry as the map's own Add, with none of the concurrency
                // handling that Unity's writer has.
                HashMapCore<TKey, TValue>.AddEntry(m_Data, key, item);
            }
        }

        /// <summary>Walks the values stored under one key.</summary>
        public struct Enumerator : IEnumerator<TValue>
        {
            internal HashMapData* m_Data;
            internal TKey m_Key;
            internal bool m_IsFirst;
            private TValue m_Value;
            private NativeParallelMultiHashMapIterator<TKey> m_Iterator;

            public bool MoveNext()
            {
                if (m_IsFirst)
                {
                    m_IsFirst = false;
                    return HashMapCore<TKey, TValue>.TryGetFirstValue(m_Data, m_Key, out m_Value, out m_Iterator);
                }
                return HashMapCore<TKey, TValue>.TryGetNextValue(m_Data, out m_Value, ref m_Iterator);
            }

            public void Reset()
            {
                m_IsFirst = true;
            }

            public TValue Current => m_Value;

            object IEnumerator.Current => Current;

            public Enumerator GetEnumerator()
            {
                return this;
            }

            public void Dispose()
            {
            }
        }

        public struct KeyValueEnumerator : IEnumerator<KeyValue<TKey, TValue>>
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
