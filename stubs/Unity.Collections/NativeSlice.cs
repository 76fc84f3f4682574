// Stand-in for Unity.Collections.NativeSlice<T>: a window onto a NativeArray's memory.
using System;
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Collections
{
    [NativeContainer]
    public unsafe struct NativeSlice<T> where T : struct
    {
        /// <summary>
        /// Keeps only a start pointer and a length, with no stride as Unity's NativeSlice has, so
        /// elements are always read sizeof T apart.
        /// </summary>
        internal byte* m_Buffer;
        internal int m_Length;

        public NativeSlice(NativeArray<T> array, int start, int length)
        {
            if (start < 0 || length < 0 || start + length > array.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(start), $"Slice [{start}, {start + length}) is out of range of '{array.Length}' Length.");
            }
            m_Buffer = (byte*)array.Buffer + (long)start * Unsafe.SizeOf<T>();
            m_Length = length;
        }

        public int Length => m_Length;

        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                return Unsafe.Read<T>(m_Buffer + (long)index * Unsafe.SizeOf<T>());
            }
            set
            {
                CheckIndex(index);
                Unsafe.Write(m_Buffer + (long)index * Unsafe.SizeOf<T>(), value);
            }
        }

        private void CheckIndex(int index)
        {
            if ((uint)index >= (uint)m_Length)
            {
                throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
            }
        }
    }

    public static class NativeSliceExtensions
    {
        public static NativeSlice<T> Slice<T>(this NativeArray<T> array, int start, int length) where T : struct
        {
            return new NativeSlice<T>(array, start, length);
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class NativeSliceUnsafeUtility
    {

        public static void* GetUnsafeReadOnlyPtr<T>(this NativeSlice<T> nativeSlice) where T : struct
        {
            return nativeSlice.m_Buffer;
        }
    }
}
