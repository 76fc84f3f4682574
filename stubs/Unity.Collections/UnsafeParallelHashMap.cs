// Stand-in for Unity.Collections.LowLevel.Unsafe.UnsafeParallelHashMap<TKey,TValue>: a key-value map in unmanaged memory; copies share the map.
using System;
using Unity.Collections;

namespace Unity.Collections.LowLevel.Unsafe
{
    /// <summary>
    /// Lacks TryGetValue, an enumerator and Dispose(JobHandle), all of which Unity's
    /// UnsafeParallelHashMap offers.
    /// </summary>
    public unsafe struct UnsafeParallelHashMap<TKey, TValue> : IDisposable
        where TKey : struct, IEquatable<TKey>
        where TValue : struct
    {
        internal HashMapData* m_Data;

        public UnsafeParallelHashMap(int capacity, Allocator allocator)
        {
            m_Data = HashMapCore<TKey, TValue>.Create(capacity, allocator);
        }

        public bool IsCreated => m_Data != null;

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

        public bool ContainsKey(TKey key)
        {
            return HashMapCore<TKey, TValue>.Find(m_Data, key) != -1;
        }

        public NativeArray<TKey> GetKeyArray(Allocator allocator)
        {
            return HashMapCore<TKey, TValue>.GetKeyArray(m_Data, allocator);
        }

        public NativeKeyValueArrays<TKey, TValue> GetKeyValueArrays(Allocator allocator)
        {
            return HashMapCore<TKey, TValue>.GetKeyValueArrays(m_Data, allocator);
        }

        public void Dispose()
        {
            if (m_Data == null)
            {
                throw new ObjectDisposedException("The UnsafeParallelHashMap is already disposed or was never created.");
            }
            HashMapCore<TKey, TValue>.Destroy(m_Data);
            m_Data = null;
        }

        public ParallelWriter AsParallelWriter()
        {
            return new ParallelWriter { m_Data = m_Data };
        }

        public struct ParallelWriter
        {
            internal HashMapData* m_Data;

            public bool TryAdd(TKey key, TValue item)
            {
                // Uses the same TryAdd as the map's own, with no separate concurrent path like the
                // one in Unity's writer.
                return HashMapCore<TKey, TValue>.TryAdd(m_Data, key, item);
            }
        }
    }
}
