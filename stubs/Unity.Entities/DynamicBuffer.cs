// Stand-in for Unity.Entities.DynamicBuffer<T>: a view of an entity's growable element block.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Entities
{
    public unsafe struct DynamicBuffer<T> where T : struct
    {
        /// <summary>
        /// Only a pointer to the header is kept, with no safety handle. This stub therefore never
        /// checks for writes through a read-only buffer or for use after a structural change, both
        /// of which Unity reports with an exception when its collection safety checks are on.
        /// </summary>
        [NativeDisableUnsafePtrRestriction] internal BufferHeader* m_Header;

        internal DynamicBuffer(BufferHeader* header)
        {
            m_Header = header;
        }

        private static int ElementSize => Unsafe.SizeOf<T>();

        public bool IsCreated => m_Header != null;

        public int Length
        {
            get => m_Header->Length;
            set
            {
                BufferHeader.EnsureCapacity(m_Header, value, ElementSize);
                m_Header->Length = value;
            }
        }

        public int Capacity
        {
            get => m_Header->Capacity;
            set => BufferHeader.EnsureCapacity(m_Header, value, ElementSize);
        }

        private void CheckIndex(int index)
        {
            if ((uint)index >= (uint)m_Header->Length)
                throw new IndexOutOfRangeException($"Index {index} is out of range in DynamicBuffer of '{m_Header->Length}' Length.");
        }

        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                return Unsafe.Read<T>(m_Header->Pointer + index * ElementSize);
            }
            set
            {
                CheckIndex(index);
                Unsafe.Write(m_Header->Pointer + index * ElementSize, value);
            }
        }

        public ref T ElementAt(int index)
        {
            CheckIndex(index);
            return ref Unsafe.AsRef<T>(m_Header->Pointer + index * ElementSize);
        }

        public int Add(T elem)
        {
            var length = m_Header->Length;
            BufferHeader.EnsureCapacity(m_Header, length + 1, ElementSize);
            Unsafe.Write(m_Header->Pointer + length * ElementSize, elem);
            m_Header->Length = length + 1;
            return length;
        }

        public void AddRange(NativeArray<T> newElems)
        {
            for (var i = 0; i < newElems.Length; i++)
                Add(newElems[i]);
        }

        public void Insert(int index, T elem)
        {
            var length = m_Header->Length;
            if ((uint)index > (uint)length)
                throw new IndexOutOfRangeException($"Index {index} is out of range in DynamicBuffer of '{length}' Length.");
            BufferHeader.EnsureCapacity(m_Header, length + 1, ElementSize);
            var at = m_Header->Pointer + index * ElementSize;
            Buffer.MemoryCopy(at, at + ElementSize, (long)(length - index) * ElementSize, (long)(length - index) * ElementSize);
            Unsafe.Write(at, elem);
            m_Header->Length = length + 1;
        }

        public void RemoveAt(int index)
        {
            CheckIndex(index);
            var length = m_Header->Length;
            var at = m_Header->Pointer + index * ElementSize;
            Buffer.MemoryCopy(at + ElementSize, at, (long)(length - index - 1) * ElementSize, (long)(length - index - 1) * ElementSize);
            m_Header->Length = length - 1;
        }

        public void RemoveAtSwapBack(int index)
        {
            CheckIndex(index);
            var last = m_Header->Length - 1;
            if (index != last)
                Buffer.MemoryCopy(m_Header->Pointer + last * ElementSize, m_Header->Pointer + index * ElementSize, ElementSize, ElementSize);
            m_Header->Length = last;
        }

        public void Clear()
        {
            m_Header->Length = 0;
        }

        public void* GetUnsafePtr() => m_Header->Pointer;

        public void* GetUnsafeReadOnlyPtr() => m_Header->Pointer;

        public DynamicBuffer<U> Reinterpret<U>() where U : struct
        {
            if (Unsafe.SizeOf<U>() != ElementSize)
                throw new InvalidOperationException($"Types {typeof(U)} and {typeof(T)} are of different sizes; cannot reinterpret");
            return new DynamicBuffer<U>(m_Header);
        }

        public NativeArray<T> AsNativeArray() =>
            NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(m_Header->Pointer, m_Header->Length, Allocator.None);

        public NativeArray<T> ToNativeArray(Allocator allocator)
        {
            var result = new NativeArray<T>(m_Header->Length, allocator, NativeArrayOptions.UninitializedMemory);
            for (var i = 0; i < result.Length; i++)
                result[i] = this[i];
            return result;
        }

        public void CopyFrom(NativeArray<T> v)
        {
            Length = v.Length;
            for (var i = 0; i < v.Length; i++)
                this[i] = v[i];
        }

        public void CopyFrom(DynamicBuffer<T> v)
        {
            Length = v.Length;
            Buffer.MemoryCopy(v.m_Header->Pointer, m_Header->Pointer, (long)v.Length * ElementSize, (long)v.Length * ElementSize);
        }

        public void CopyFrom(T[] v)
        {
            Length = v.Length;
            for (var i = 0; i < v.Length; i++)
                this[i] = v[i];
        }

        public Enumerator GetEnumerator() => new Enumerator(this);

        public struct Enumerator : IEnumerator<T>
        {
            private readonly DynamicBuffer<T> _buffer;
            private int _index;

            internal Enumerator(DynamicBuffer<T> buffer)
            {
                _buffer = buffer;
                _index = -1;
            }

            public bool MoveNext() => ++_index < _buffer.Length;

            public void Reset() => _index = -1;

            public T Current => _buffer[_index];

            object IEnumerator.Current => Current;

            public void Dispose()
            {
            }
        }
    }
}
