// Stand-in for Unity.Collections.NativeQueue<T>: a first-in first-out queue in unmanaged memory; copies share the queue.
using System;
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Collections
{
    internal unsafe struct NativeQueueData
    {
        public void* Ptr;
        public int Capacity;
        public int Head;
        public int Count;
        public Allocator Allocator;

        public void Enqueue<T>(T value) where T : struct
        {
            if (Count == Capacity)
            {
                Grow<T>();
            }
            int index = (Head + Count) % Capacity;
            Unsafe.Write((byte*)Ptr + (long)index * Unsafe.SizeOf<T>(), value);
            Count++;
        }

        // Doubles the buffer and lays the items out from the start again.
        private void Grow<T>() where T : struct
        {
            int size = Unsafe.SizeOf<T>();
            int capacity = Math.Max(Capacity * 2, 16);
            var ptr = (byte*)UnsafeUtility.Malloc((long)capacity * size, UnsafeUtility.AlignOf<T>(), Allocator);
            for (int i = 0; i < Count; i++)
            {
                UnsafeUtility.MemCpy(ptr + (long)i * size, (byte*)Ptr + (long)((Head + i) % Capacity) * size, size);
            }
            UnsafeUtility.Free(Ptr, Allocator);
            Ptr = ptr;
            Capacity = capacity;
            Head = 0;
        }
    }

    /// <summary>
    /// Implements only IDisposable, with no Dispose(JobHandle) overload, and offers no TryDequeue
    /// or Peek, both of which Unity's NativeQueue has.
    /// </summary>
    [NativeContainer]
    public unsafe struct NativeQueue<T> : IDisposable where T : struct
    {
        internal NativeQueueData* m_Data;

        public NativeQueue(Allocator allocator)
        {
            if (allocator <= Allocator.None)
            {
                throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
            }
            m_Data = (NativeQueueData*)UnsafeUtility.Malloc(sizeof(NativeQueueData), 16, allocator);
            *m_Data = default;
            m_Data->Allocator = allocator;
        }

        public bool IsCreated => m_Data != null;

        public int Count => m_Data->Count;

        public void Enqueue(T value)
        {
            m_Data->Enqueue(value);
        }

        public T Dequeue()
        {
            if (m_Data->Count == 0)
            {
                throw new InvalidOperationException("Trying to dequeue from an empty queue");
            }
            T item = Unsafe.Read<T>((byte*)m_Data->Ptr + (long)m_Data->Head * Unsafe.SizeOf<T>());
            m_Data->Head = (m_Data->Head + 1) % m_Data->Capacity;
            m_Data->Count--;
            return item;
        }

        public void Clear()
        {
            m_Data->Head = 0;
            m_Data->Count = 0;
        }

        public void Dispose()
        {
            if (m_Data == null)
            {
                throw new ObjectDisposedException("The NativeQueue is already disposed or was never created.");
            }
            var allocator = m_Data->Allocator;
            UnsafeUtility.Free(m_Data->Ptr, allocator);
            UnsafeUtility.Free(m_Data, allocator);
            m_Data = null;
        }

        public ParallelWriter AsParallelWriter()
        {
            return new ParallelWriter { m_Data = m_Data };
        }

        [NativeContainer]
        [NativeContainerIsAtomicWriteOnly]
        public struct ParallelWriter
        {
            internal NativeQueueData* m_Data;

            public void Enqueue(T value)
            {
                // Shares the single-threaded Enqueue, whose Count++ and Grow are not atomic,
                // unlike Unity's writer, which supports enqueues from several jobs at once.
                m_Data->Enqueue(value);
            }
        }
    }
}
