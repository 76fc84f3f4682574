// Stand-in for the storage behind Unity's parallel hash maps and sets: chained buckets over unmanaged memory.
using System;
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Collections
{
    /// <summary>Header of a hash map; every copy of a map struct points at the same header.</summary>
    internal unsafe struct HashMapData
    {
        public byte* Keys;
        public byte* Values;
        public int* Next;
        public int* Buckets;
        public int Capacity;
        public int BucketMask;
        public int Used;
        /// <summary>
        /// There is one free list for the whole map, unlike Unity's parallel hash map data, which
        /// keeps a free list per job thread.
        /// </summary>
        public int FreeList;
        public int Count;
        public Allocator Allocator;
    }

    /// <summary>Position of an enumeration over all entries, bucket by bucket.</summary>
    internal struct HashMapCursor
    {
        public int Bucket;
        public int Entry;

        public static HashMapCursor Start => new HashMapCursor { Bucket = -1, Entry = -1 };
    }

    internal static unsafe class HashMapCore<TKey, TValue>
        where TKey : struct, IEquatable<TKey>
        where TValue : struct
    {
        private static readonly int KeySize = Unsafe.SizeOf<TKey>();
        private static readonly int ValueSize = Unsafe.SizeOf<TValue>();

        public static HashMapData* Create(int capacity, Allocator allocator)
        {
            if (allocator <= Allocator.None)
            {
                throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
            }
            var data = (HashMapData*)UnsafeUtility.Malloc(sizeof(HashMapData), 16, allocator);
            *data = default;
            data->Allocator = allocator;
            data->FreeList = -1;
            Reallocate(data, Math.Max(capacity, 1));
            return data;
        }

        public static void Destroy(HashMapData* data)
        {
            var allocator = data->Allocator;
            UnsafeUtility.Free(data->Keys, allocator);
            UnsafeUtility.Free(data->Values, allocator);
            UnsafeUtility.Free(data->Next, allocator);
            UnsafeUtility.Free(data->Buckets, allocator);
            UnsafeUtility.Free(data, allocator);
        }

        public static void Clear(HashMapData* data)
        {
            for (int i = 0; i <= data->BucketMask; i++)
            {
                data->Buckets[i] = -1;
            }
            data->Used = 0;
            data->FreeList = -1;
            data->Count = 0;
        }

        public static void SetCapacity(HashMapData* data, int capacity)
        {
            if (capacity < data->Count)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity), $"Capacity {capacity} is below Count {data->Count}.");
            }
            if (capacity > data->Capacity)
            {
                Reallocate(data, capacity);
            }
        }

        // Grows the entry arrays (entry indices stay valid) and rebuilds the buckets, newest entry first in each chain.
        private static void Reallocate(HashMapData* data, int capacity)
        {
            var allocator = data->Allocator;
            int bucketCount = 1;
            while (bucketCount < capacity * 2)
            {
                bucketCount <<= 1;
            }
            var keys = (byte*)UnsafeUtility.Malloc((long)capacity * KeySize, 16, allocator);
            var values = (byte*)UnsafeUtility.Malloc((long)capacity * ValueSize, 16, allocator);
            var next = (int*)UnsafeUtility.Malloc((long)capacity * sizeof(int), 16, allocator);
            var buckets = (int*)UnsafeUtility.Malloc((long)bucketCount * sizeof(int), 16, allocator);
            for (int i = 0; i < bucketCount; i++)
            {
                buckets[i] = -1;
            }
            var inUse = new bool[data->Used];
            if (data->Keys != null)
            {
                UnsafeUtility.MemCpy(keys, data->Keys, (long)data->Used * KeySize);
                UnsafeUtility.MemCpy(values, data->Values, (long)data->Used * ValueSize);
                for (int b = 0; b <= data->BucketMask; b++)
                {
                    for (int e = data->Buckets[b]; e != -1; e = data->Next[e])
                    {
                        inUse[e] = true;
                    }
                }
                UnsafeUtility.Free(data->Keys, allocator);
                UnsafeUtility.Free(data->Values, allocator);
                UnsafeUtility.Free(data->Next, allocator);
                UnsafeUtility.Free(data->Buckets, allocator);
            }
            data->Keys = keys;
            data->Values = values;
            data->Next = next;
            data->Buckets = buckets;
            data->Capacity = capacity;
            data->BucketMask = bucketCount - 1;
            data->FreeList = -1;
            for (int e = data->Used - 1; e >= 0; e--)
            {
                if (!inUse[e])
                {
                    next[e] = data->FreeList;
                    data->FreeList = e;
                }
            }
            for (int e = 0; e < data->Used; e++)
            {
                if (inUse[e])
                {
                    int bucket = BucketOf(data, ReadKey(data, e));
                    next[e] = buckets[bucket];
                    buckets[bucket] = e;
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int BucketOf(HashMapData* data, TKey key)
        {
            return key.GetHashCode() & data->BucketMask;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TKey ReadKey(HashMapData* data, int index)
        {
            return Unsafe.Read<TKey>(data->Keys + (long)index * KeySize);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ref TValue ValueAt(HashMapData* data, int index)
        {
            return ref Unsafe.AsRef<TValue>(data->Values + (long)index * ValueSize);
        }

        public static int Find(HashMapData* data, TKey key)
        {
            for (int e = data->Buckets[BucketOf(data, key)]; e != -1; e = data->Next[e])
            {
                if (ReadKey(data, e).Equals(key))
                {
                    return e;
                }
            }
            return -1;
        }

        public static bool TryGetValue(HashMapData* data, TKey key, out TValue item)
        {
            int e = Find(data, key);
            if (e == -1)
            {
                item = default;
                return false;
            }
            item = ValueAt(data, e);
            return true;
        }

        public static TValue Get(HashMapData* data, TKey key)
        {
            int e = Find(data, key);
            if (e == -1)
            {
                throw new ArgumentException($"Key: {key} is not present in the NativeParallelHashMap.");
            }
            return ValueAt(data, e);
        }

        public static void Set(HashMapData* data, TKey key, TValue item)
        {
            int e = Find(data, key);
            if (e == -1)
            {
                AddEntry(data, key, item);
            }
            else
            {
                ValueAt(data, e) = item;
            }
        }

        public static bool TryAdd(HashMapData* data, TKey key, TValue item)
        {
            if (Find(data, key) != -1)
            {
                return false;
            }
            AddEntry(data, key, item);
            return true;
        }

        public static int AddEntry(HashMapData* data, TKey key, TValue item)
        {
            int e = data->FreeList;
            if (e != -1)
            {
                data->FreeList = data->Next[e];
            }
            else
            {
                if (data->Used == data->Capacity)
                {
                    Reallocate(data, data->Capacity * 2);
                }
                e = data->Used++;
            }
            Unsafe.Write(data->Keys + (long)e * KeySize, key);
            ValueAt(data, e) = item;
            int bucket = BucketOf(data, key);
            data->Next[e] = data->Buckets[bucket];
            data->Buckets[bucket] = e;
            data->Count++;
            return e;
        }

        /// <summary>Removes every entry with the key; returns how many went.</summary>
        public static int Remove(HashMapData* data, TKey key)
        {
            int removed = 0;
            int bucket = BucketOf(data, key);
            int prev = -1;
            int e = data->Buckets[bucket];
            while (e != -1)
            {
                int next = data->Next[e];
                if (ReadKey(data, e).Equals(key))
                {
                    Unlink(data, bucket, prev, e);
                    removed++;
                }
                else
                {
                    prev = e;
                }
                e = next;
            }
            return removed;
        }

        public static void RemoveEntry(HashMapData* data, int entry)
        {
            int bucket = BucketOf(data, ReadKey(data, entry));
            int prev = -1;
            for (int e = data->Buckets[bucket]; e != -1; prev = e, e = data->Next[e])
            {
                if (e == entry)
                {
                    Unlink(data, bucket, prev, e);
                    return;
                }
            }
        }

        private static void Unlink(HashMapData* data, int bucket, int prev, int e)
        {
            if (prev == -1)
            {
                data->Buckets[bucket] = data->Next[e];
            }
            else
            {
                data->Next[prev] = data->Next[e];
            }
            data->Next[e] = data->FreeList;
            data->FreeList = e;
            data->Count--;
        }

        public static bool TryGetFirstValue(HashMapData* data, TKey key, out TValue item, out NativeParallelMultiHashMapIterator<TKey> it)
        {
            it.key = key;
            it.NextEntryIndex = data->Buckets[BucketOf(data, key)];
            it.EntryIndex = -1;
            return TryGetNextValue(data, out item, ref it);
        }

        public static bool TryGetNextValue(HashMapData* data, out TValue item, ref NativeParallelMultiHashMapIterator<TKey> it)
        {
            for (int e = it.NextEntryIndex; e != -1; e = data->Next[e])
            {
                if (ReadKey(data, e).Equals(it.key))
                {
                    it.EntryIndex = e;
                    it.NextEntryIndex = data->Next[e];
                    item = ValueAt(data, e);
                    return true;
                }
            }
            it.EntryIndex = -1;
            it.NextEntryIndex = -1;
            item = default;
            return false;
        }

        public static int CountValuesForKey(HashMapData* data, TKey key)
        {
            int count = 0;
            for (int e = data->Buckets[BucketOf(data, key)]; e != -1; e = data->Next[e])
            {
                if (ReadKey(data, e).Equals(key))
                {
                    count++;
                }
            }
            return count;
        }

        public static bool MoveNext(HashMapData* data, ref HashMapCursor cursor)
        {
            if (cursor.Entry != -1)
            {
                cursor.Entry = data->Next[cursor.Entry];
            }
            while (cursor.Entry == -1)
            {
                if (++cursor.Bucket > data->BucketMask)
                {
                    cursor.Bucket = data->BucketMask;
                    return false;
                }
                cursor.Entry = data->Buckets[cursor.Bucket];
            }
            return true;
        }

        public static NativeArray<TKey> GetKeyArray(HashMapData* data, Allocator allocator)
        {
            var result = new NativeArray<TKey>(data->Count, allocator, NativeArrayOptions.UninitializedMemory);
            var cursor = HashMapCursor.Start;
            for (int i = 0; MoveNext(data, ref cursor); i++)
            {
                result[i] = ReadKey(data, cursor.Entry);
            }
            return result;
        }

        public static NativeArray<TValue> GetValueArray(HashMapData* data, Allocator allocator)
        {
            var result = new NativeArray<TValue>(data->Count, allocator, NativeArrayOptions.UninitializedMemory);
            var cursor = HashMapCursor.Start;
            for (int i = 0; MoveNext(data, ref cursor); i++)
            {
                result[i] = ValueAt(data, cursor.Entry);
            }
            return result;
        }

        public static NativeKeyValueArrays<TKey, TValue> GetKeyValueArrays(HashMapData* data, Allocator allocator)
        {
            var result = new NativeKeyValueArrays<TKey, TValue>(data->Count, allocator, NativeArrayOptions.UninitializedMemory);
            var cursor = HashMapCursor.Start;
            for (int i = 0; MoveNext(data, ref cursor); i++)
            {
                result.Keys[i] = ReadKey(data, cursor.Entry);
                result.Values[i] = ValueAt(data, cursor.Entry);
            }
            return result;
        }
    }
}
