// Stand-in for Unity.Collections.LowLevel.Unsafe.UnsafeList<T>: a growable list whose pointer, length and capacity live in the struct itself.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Collections.LowLevel.Unsafe
{
    public unsafe struct UnsafeList<T> : INativeDisposable, IEnumerable<T> where T : unmanaged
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

        public int Length
        {
            get => m_length;
            set => Resize(value, NativeArrayOptions.ClearMemory);
        }

        public int Capacity
        {
            get => m_capacity;
            set => SetCapacity(value);
        }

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

        public void Resize(int length, NativeArrayOptions options = NativeArrayOptions.UninitializedMemory)
        {
            if (length > m_capacity)
            {
                SetCapacity(Math.Max(length, m_capacity * 2));
            }
            if (options == NativeArrayOptions.ClearMemory && length > m_length)
            {
                UnsafeUtility.MemClear(Ptr + m_length, (long)(length - m_length) * sizeof(T));
            }
            m_length = length;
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

        public void RemoveAtSwapBack(int index)
        {
            CheckIndex(index);
            Ptr[index] = Ptr[m_length - 1];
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

        public JobHandle Dispose(JobHandle inputDeps)
        {
            Dispose();
            return inputDeps;
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < m_length; i++)
            {
                yield return this[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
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
