// Stand-in for Unity.Collections.LowLevel.Unsafe.UnsafeList<T>: a growable list whose pointer, length and capacity live in the struct itself.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Collections.LowLevel.Unsafe
{
    public unsafe struct UnsafeList<T> : IDisposable where T : unmanaged
    {
        [NativeDisableUnsafePtrRestriction]
        public T* Ptr;
        public int m_length;
        public int m_capacity;
        public Allocator Allocator;

        public UnsafeList(int initialCapacity, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.UninitializedMemory)
        {
            Ptr = null;
            m_length = 0;
            m_capacity = 0;
            Allocator = allocator;
            SetCapacity(Math.Max(initialCapacity, 1));
            if (options == NativeArrayOptions.ClearMemory)
            {
                UnsafeUtility.MemClear(Ptr, (long)m_capacity * sizeof(T));
            }
        }

        public bool IsCreated => Ptr != null;

        public bool IsEmpty => !IsCreated || m_length == 0;

        public int Length => m_length;

        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                return Ptr[index];
            }
            set
            {
                CheckIndex(index);
                Ptr[index] = value;
            }
        }

        private void CheckIndex(int index)
        {
            if ((uint)index >= (uint)m_length)
            {
                throw new IndexOutOfRangeException($"Index {index} is out of range in UnsafeList of '{m_length}' Length.");
            }
        }

        public void SetCapacity(int capacity)
        {
            if (capacity < m_length)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity), $"Capacity {capacity} is below Length {m_length}.");
            }
            if (capacity == m_capacity)
            {
                return;
            }
            var ptr = (T*)UnsafeUtility.Malloc((long)capacity * sizeof(T), UnsafeUtility.AlignOf<T>(), Allocator);
            if (Ptr != null)
            {
                UnsafeUtility.MemCpy(ptr, Ptr, (long)m_length * sizeof(T));
                UnsafeUtility.Free(Ptr, Allocator);
            }
            Ptr = ptr;
            m_capacity = capacity;
        }

        public void Add(in T value)
        {
            if (m_length == m_capacity)
            {
                SetCapacity(Math.Max(m_capacity * 2, 1));
            }
            Ptr[m_length++] = value;
        }

        public void AddNoResize(T value)
        {
            if (m_length >= m_capacity)
            {
                throw new InvalidOperationException($"AddNoResize: no room left in UnsafeList of Capacity {m_capacity}.");
            }
            Ptr[m_length++] = value;
        }

        public void RemoveAt(int index)
        {
            CheckIndex(index);
            long bytes = (long)(m_length - index - 1) * sizeof(T);
            Buffer.MemoryCopy(Ptr + index + 1, Ptr + index, bytes, bytes);
            m_length--;
        }

        public void Clear()
        {
            m_length = 0;
        }

        public void Dispose()
        {
            UnsafeUtility.Free(Ptr, Allocator);
            Ptr = null;
            m_length = 0;
            m_capacity = 0;
        }

        /// <summary>
        /// As an iterator method, each call allocates a managed enumerator object, unlike Unity's
        /// UnsafeList, which hands out a struct Enumerator.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < m_length; i++)
            {
                yield return this[i];
            }
        }
    }

    public static class UnsafeListExtensions
    {
        /// <summary>Add called with a ref argument (the game's calls pass `ref value`).</summary>
        public static void Add<T>(ref this UnsafeList<T> list, ref T value) where T : unmanaged
        {
            list.Add(in value);
        }
    }
}
