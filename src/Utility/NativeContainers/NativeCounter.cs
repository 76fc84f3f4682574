using System;
using System.Threading;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Utility.NativeContainers
{
    /// <summary>
    /// An int count in native memory shared by every copy, so jobs can add to it (atomically
    /// through ParallelWriter) and the system reads or resets it afterwards.
    /// </summary>
    [NativeContainer]
    public unsafe struct NativeCounter : IDisposable
    {
        [NativeDisableUnsafePtrRestriction] private int* _counter;
        private Allocator _allocator;

        public NativeCounter(Allocator allocator)
        {
            _allocator = allocator;
            _counter = (int*)UnsafeUtility.Malloc(sizeof(int), UnsafeUtility.AlignOf<int>(), allocator);
            *_counter = 0;
        }

        public bool IsCreated => _counter != null;

        public int Count
        {
            get => *_counter;
            set => *_counter = value;
        }

        public void Increment()
        {
            (*_counter)++;
        }

        public ParallelWriter AsParallelWriter()
        {
            return new ParallelWriter { _counter = _counter };
        }

        public void Dispose()
        {
            if (_counter == null)
            {
                return;
            }
            UnsafeUtility.Free(_counter, _allocator);
            _counter = null;
        }

        /// <summary>
        /// Adds to the shared count atomically, for parallel jobs.
        /// </summary>
        [NativeContainerIsAtomicWriteOnly]
        public struct ParallelWriter
        {
            [NativeDisableUnsafePtrRestriction] internal int* _counter;

            public void Increment()
            {
                Interlocked.Increment(ref *_counter);
            }
        }
    }
}
