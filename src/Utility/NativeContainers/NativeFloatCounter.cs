using System;
using System.Threading;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Utility.NativeContainers
{
    /// <summary>
    /// A float sum in native memory shared by every copy, so jobs can add to it (atomically
    /// through ParallelWriter) and the system reads or resets it afterwards.
    /// </summary>
    [NativeContainer]
    public unsafe struct NativeFloatCounter : IDisposable
    {
        [NativeDisableUnsafePtrRestriction] private float* _counter;
        private Allocator _allocator;

        public NativeFloatCounter(Allocator allocator)
        {
            _allocator = allocator;
            _counter = (float*)UnsafeUtility.Malloc(sizeof(float), UnsafeUtility.AlignOf<float>(), allocator);
            *_counter = 0f;
        }

        public bool IsCreated => _counter != null;

        public float Count
        {
            get => *_counter;
            set => *_counter = value;
        }

        public void Increment(float value)
        {
            *_counter += value;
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
        /// Adds to the shared sum atomically (compare-and-swap), for parallel jobs.
        /// </summary>
        [NativeContainerIsAtomicWriteOnly]
        public struct ParallelWriter
        {
            [NativeDisableUnsafePtrRestriction] internal float* _counter;

            public void Increment(float value)
            {
                float current;
                do
                {
                    current = *_counter;
                }
                while (Interlocked.CompareExchange(ref *_counter, current + value, current) != current);
            }

            /// <summary>Adds a value of either sign (the audio bridge's crowd centre sums).</summary>
            public void AddOrSubstract(float value) => Increment(value);
        }
    }
}
