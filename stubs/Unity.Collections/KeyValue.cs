// Stand-in for Unity.Collections KeyValue, NativeKeyValueArrays, NativeParallelMultiHashMapIterator and INativeDisposable.
using System;
using Unity.Jobs;

namespace Unity.Collections
{
    public interface INativeDisposable : IDisposable
    {
        JobHandle Dispose(JobHandle inputDeps);
    }

    public struct NativeParallelMultiHashMapIterator<TKey> where TKey : struct
    {
        internal TKey key;
        internal int NextEntryIndex;
        internal int EntryIndex;
    }

    public struct NativeKeyValueArrays<TKey, TValue> : IDisposable
        where TKey : struct
        where TValue : struct
    {
        public NativeArray<TKey> Keys;
        public NativeArray<TValue> Values;

        internal NativeKeyValueArrays(int length, Allocator allocator, NativeArrayOptions options)
        {
            Keys = new NativeArray<TKey>(length, allocator, options);
            Values = new NativeArray<TValue>(length, allocator, options);
        }

        public int Length => Keys.Length;

        public void Dispose()
        {
            Keys.Dispose();
            Values.Dispose();
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    /// <summary>One entry of a hash map met while enumerating it; Value refers to the stored value.</summary>
    public unsafe struct KeyValue<TKey, TValue>
        where TKey : struct, IEquatable<TKey>
        where TValue : struct
    {
        internal HashMapData* m_Data;
        internal int m_Index;

        internal KeyValue(HashMapData* data, int index)
        {
            m_Data = data;
            m_Index = index;
        }

        public TKey Key => m_Index != -1 ? HashMapCore<TKey, TValue>.ReadKey(m_Data, m_Index) : default;

        /// <summary>
        /// There is no index check here, unlike Unity's KeyValue, which throws an ArgumentException
        /// for an index of -1 when collection checks are enabled.
        /// </summary>
        public ref TValue Value => ref HashMapCore<TKey, TValue>.ValueAt(m_Data, m_Index);
    }
}
