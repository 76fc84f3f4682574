// Stand-in for the Unity.Collections extension classes the game calls: IndexOf/Contains, Sort/SortJob, Unique, CopyFromNBC, Add by ref.
using System;
using System.Collections.Generic;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;

namespace Unity.Collections
{
    public static class NativeArrayExtensions
    {
        public static int IndexOf<T, U>(this NativeArray<T> array, U value) where T : struct, IEquatable<U>
        {
            for (int i = 0; i < array.Length; i++)
            {
                if (array[i].Equals(value))
                {
                    return i;
                }
            }
            return -1;
        }

        public static bool Contains<T, U>(this NativeArray<T> array, U value) where T : struct, IEquatable<U>
        {
            return IndexOf(array, value) != -1;
        }

        public static int IndexOf<T, U>(this NativeList<T> list, U value) where T : struct, IEquatable<U>
        {
            return IndexOf(list.AsArray(), value);
        }

        public static bool Contains<T, U>(this NativeList<T> list, U value) where T : struct, IEquatable<U>
        {
            return IndexOf(list.AsArray(), value) != -1;
        }
    }

    public static class NativeSortExtension
    {
        private struct DefaultComparer<T> : IComparer<T> where T : IComparable<T>
        {
            public int Compare(T x, T y)
            {
                return x.CompareTo(y);
            }
        }

        public static void Sort<T>(this NativeArray<T> array) where T : struct, IComparable<T>
        {
            array.AsSpan().Sort(new DefaultComparer<T>());
        }

        public static void Sort<T, U>(this NativeArray<T> array, U comp) where T : struct where U : IComparer<T>
        {
            array.AsSpan().Sort(comp);
        }

        public static void Sort<T, U>(this NativeList<T> list, U comp) where T : struct where U : IComparer<T>
        {
            list.AsArray().AsSpan().Sort(comp);
        }

        public static SortJob<T, U> SortJob<T, U>(this NativeArray<T> array, U comp) where T : struct where U : IComparer<T>
        {
            return new SortJob<T, U> { Data = array, Comp = comp };
        }
    }

    /// <summary>A sort handed out as a job; Schedule sorts at once.</summary>
    public struct SortJob<T, U> where T : struct where U : IComparer<T>
    {
        internal NativeArray<T> Data;
        internal U Comp;

        /// <summary>
        /// inputDeps is ignored and a default handle is returned, because the sort is already done;
        /// Unity's SortJob runs after inputDeps and returns a handle to wait on.
        /// </summary>
        public JobHandle Schedule(JobHandle inputDeps = default)
        {
            Data.Sort(Comp);
            return default;
        }
    }

    public static class NativeParallelHashMapExtensions
    {
        /// <summary>Moves the first of each run of equal items to the front of a sorted array; returns how many there are.</summary>
        public static int Unique<T>(this NativeArray<T> array) where T : struct, IEquatable<T>
        {
            if (array.Length == 0)
            {
                return 0;
            }
            int count = 1;
            for (int i = 1; i < array.Length; i++)
            {
                var item = array[i];
                if (!item.Equals(array[count - 1]))
                {
                    array[count++] = item;
                }
            }
            return count;
        }
    }

    public static class NativeListExtensions
    {
        /// <summary>Add called with a ref argument (the game's calls pass `ref value`).</summary>
        public static void Add<T>(this NativeList<T> list, ref T value) where T : struct
        {
            list.Add(in value);
        }
    }
}

namespace Unity.Collections.NotBurstCompatible
{
    public static class Extensions
    {
        public static void CopyFromNBC<T>(this NativeList<T> list, T[] array) where T : struct
        {
            list.Clear();
            list.Resize(array.Length, NativeArrayOptions.UninitializedMemory);
            list.AsArray().CopyFrom(array);
        }
    }
}
