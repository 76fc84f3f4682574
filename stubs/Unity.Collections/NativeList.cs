// Stand-in for Unity.Collections.NativeList<T>: a growable list in unmanaged memory; copies share the list.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;

namespace Unity.Collections
{
    internal unsafe struct NativeListData
    {
        public void* Ptr;
        public int Length;
        public int Capacity;
        public Allocator Allocator;

        public static NativeListData* Create<T>(int capacity, Allocator allocator) where T : struct
        {
            if (allocator <= Allocator.None)
            {
                throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
            }
            var data = (NativeListData*)UnsafeUtility.Malloc(sizeof(NativeListData), 16, allocator);
            data->Ptr = null;
            data->Length = 0;
            data->Capacity = 0;
            data->Allocator = allocator;
            data->SetCapacity<T>(Math.Max(capacity, 1));
            return data;
        }

        public static void Destroy(NativeListData* data)
        {
            var allocator = data->Allocator;
            UnsafeUtility.Free(data->Ptr, allocator);
            UnsafeUtility.Free(data, allocator);
        }

        public void SetCapacity<T>(int capacity) where T : struct
        {
            if (capacity < Length)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity), $"Capacity {capacity} is below Length {Length}.");
            }
            if (capacity == Capacity)
            {
                return;
            }
            int size = Unsafe.SizeOf<T>();
            void* newPtr = UnsafeUtility.Malloc((long)capacity * size, UnsafeUtility.AlignOf<T>(), Allocator);
            if (Ptr != null)
            {
                UnsafeUtility.MemCpy(newPtr, Ptr, (long)Length * size);
                UnsafeUtility.Free(Ptr, Allocator);
            }
            Ptr = newPtr;
            Capacity = capacity;
        }

        public void EnsureCapacity<T>(int capacity) where T : struct
        {
            if (capacity > Capacity)
            {
                SetCapacity<T>(Math.Max(capacity, Capacity * 2));
            }
        }

        public void Resize<T>(int length, NativeArrayOptions options) where T : struct
        {
            EnsureCapacity<T>(length);
            if (options == NativeArrayOptions.ClearMemory && length > Length)
            {
                int size = Unsafe.SizeOf<T>();
                UnsafeUtility.MemClear((byte*)Ptr + (long)Length * size, (long)(length - Length) * size);
            }
            Length = length;
        }
    }

    [NativeContainer]
    public unsafe struct NativeList<T> : IDisposable, IEnumerable<T> where T : struct
    {
        internal NativeListData* m_ListData;

        public NativeList(Allocator allocator) : this(1, allocator)
        {
        }

        public NativeList(int initialCapacity, Allocator allocator)
        {
            m_ListData = NativeListData.Create<T>(initialCapacity, allocator);
        }

        public bool IsCreated => m_ListData != null;

        public bool IsEmpty => m_ListData == null || m_ListData->Length == 0;

        public int Length
        {
            get => m_ListData->Length;
            set => m_ListData->Resize<T>(value, NativeArrayOptions.ClearMemory);
        }

        public int Capacity
        {
            get => m_ListData->Capacity;
            set => m_ListData->SetCapacity<T>(value);
        }

        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                return Unsafe.Read<T>((byte*)m_ListData->Ptr + (long)index * Unsafe.SizeOf<T>());
            }
            set
            {
                CheckIndex(index);
                Unsafe.Write((byte*)m_ListData->Ptr + (long)index * Unsafe.SizeOf<T>(), value);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void CheckIndex(int index)
        {
            if ((uint)index >= (uint)m_ListData->Length)
            {
                throw new IndexOutOfRangeException($"Index {index} is out of range in NativeList of '{m_ListData->Length}' Length.");
            }
        }

        public void Add(in T value)
        {
            int index = m_ListData->Length;
            m_ListData->EnsureCapacity<T>(index + 1);
            m_ListData->Length = index + 1;
            Unsafe.Write((byte*)m_ListData->Ptr + (long)index * Unsafe.SizeOf<T>(), value);
        }

        public void AddNoResize(T value)
        {
            if (m_ListData->Length >= m_ListData->Capacity)
            {
                throw new InvalidOperationException($"AddNoResize: no room left in NativeList of Capacity {m_ListData->Capacity}.");
            }
            Add(value);
        }

        public void AddRange(NativeArray<T> array)
        {
            AddRange(array.Buffer, array.Length);
        }

        private void AddRange(void* ptr, int count)
        {
            int size = Unsafe.SizeOf<T>();
            int start = m_ListData->Length;
            m_ListData->EnsureCapacity<T>(start + count);
            UnsafeUtility.MemCpy((byte*)m_ListData->Ptr + (long)start * size, ptr, (long)count * size);
            m_ListData->Length = start + count;
        }

        public void RemoveAtSwapBack(int index)
        {
            CheckIndex(index);
            int last = m_ListData->Length - 1;
            if (index != last)
            {
                this[index] = this[last];
            }
            m_ListData->Length = last;
        }

        public void RemoveAt(int index)
        {
            CheckIndex(index);
            int size = Unsafe.SizeOf<T>();
            byte* dst = (byte*)m_ListData->Ptr + (long)index * size;
            long bytes = (long)(m_ListData->Length - index - 1) * size;
            Buffer.MemoryCopy(dst + size, dst, bytes, bytes);
            m_ListData->Length--;
        }

        public void Clear()
        {
            m_ListData->Length = 0;
        }

        public void Resize(int length, NativeArrayOptions options)
        {
            m_ListData->Resize<T>(length, options);
        }

        public void Dispose()
        {
            if (m_ListData == null)
            {
                throw new ObjectDisposedException("The NativeList is already disposed or was never created.");
            }
            NativeListData.Destroy(m_ListData);
            m_ListData = null;
        }

        public JobHandle Dispose(JobHandle inputDeps)
        {
            Dispose();
            return inputDeps;
        }

        public NativeArray<T> AsArray()
        {
            return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(m_ListData->Ptr, m_ListData->Length, Allocator.None);
        }

        public NativeArray<T> AsDeferredJobArray()
        {
            var array = default(NativeArray<T>);
            array.m_DeferredList = m_ListData;
            array.m_AllocatorLabel = Allocator.None;
            return array;
        }

        public T[] ToArray()
        {
            return AsArray().ToArray();
        }

        public void CopyFrom(NativeArray<T> array)
        {
            Clear();
            AddRange(array);
        }

        public static implicit operator NativeArray<T>(NativeList<T> nativeList)
        {
            return nativeList.AsArray();
        }

        public ParallelWriter AsParallelWriter()
        {
            return new ParallelWriter(m_ListData);
        }

        public NativeArray<T>.Enumerator GetEnumerator()
        {
            var array = AsArray();
            return new NativeArray<T>.Enumerator(ref array);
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
            internal NativeListData* ListData;

            internal ParallelWriter(NativeListData* listData)
            {
                ListData = listData;
            }

            public void AddNoResize(T value)
            {
                int index = ListData->Length;
                if (index >= ListData->Capacity)
                {
                    throw new InvalidOperationException($"AddNoResize: no room left in NativeList of Capacity {ListData->Capacity}.");
                }
                ListData->Length = index + 1;
                Unsafe.Write((byte*)ListData->Ptr + (long)index * Unsafe.SizeOf<T>(), value);
            }
        }
    }
}
