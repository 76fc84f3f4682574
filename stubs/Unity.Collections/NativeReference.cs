// Stand-in for Unity.Collections.NativeReference<T>: one value in unmanaged memory, shared by every copy of the struct.
using System;
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;

namespace Unity.Collections
{
    [NativeContainer]
    public unsafe struct NativeReference<T> : INativeDisposable where T : struct
    {
        internal void* m_Data;
        internal Allocator m_AllocatorLabel;

        public NativeReference(Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (allocator <= Allocator.None)
            {
                throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
            }
            m_Data = UnsafeUtility.Malloc(Unsafe.SizeOf<T>(), UnsafeUtility.AlignOf<T>(), allocator);
            m_AllocatorLabel = allocator;
            if (options == NativeArrayOptions.ClearMemory)
            {
                UnsafeUtility.MemClear(m_Data, Unsafe.SizeOf<T>());
            }
        }

        public bool IsCreated => m_Data != null;

        public T Value
        {
            get => Unsafe.Read<T>(m_Data);
            set => Unsafe.Write(m_Data, value);
        }

        public void Dispose()
        {
            if (m_Data == null)
            {
                throw new ObjectDisposedException("The NativeReference is already disposed or was never created.");
            }
            UnsafeUtility.Free(m_Data, m_AllocatorLabel);
            m_Data = null;
        }

        /// <summary>
        /// Frees immediately and returns inputDeps, whereas Unity schedules a dispose job and
        /// returns its handle.
        /// </summary>
        public JobHandle Dispose(JobHandle inputDeps)
        {
            Dispose();
            return inputDeps;
        }
    }
}
