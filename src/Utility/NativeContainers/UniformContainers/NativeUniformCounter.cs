/*
 * Keeps one int count per index through a wrapped UnsafeUniformCounter and forwards each call to
 * it. Single-threaded callers use the plain methods. AsConcurrent passes the same counter value to
 * a Concurrent struct, whose methods call the counter's atomic variants. Clear can run at once or
 * be scheduled as a Burst job behind a JobHandle.
 */
using System;
using Attributes;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;

namespace Utility.NativeContainers.UniformContainers
{
    [NativeContainer]
    public struct NativeUniformCounter : IDisposable
    {
        private Allocator _allocator;
        /// <summary>
        /// All counting and the total are delegated to this value.
        /// </summary>
        private UnsafeUniformCounter _uniformCounter;

        public bool IsCreated { get { return _uniformCounter.IsCreated; } }

        public int Length { get { return _uniformCounter.Length; } }
        
        public int TotalCount
        {
            get { return _uniformCounter.TotalCount; }
        }

        public NativeUniformCounter(int length, Allocator allocator)
        {
            _allocator = allocator;
            // The length is the number of indexes that can be counted.
            _uniformCounter = UnsafeUniformCounter.CreateInternal(length, _allocator);
        }
        
        [ExcludeFromDocs]
        public void Dispose()
        {
            UnsafeUniformCounter.Destroy(ref _uniformCounter, _allocator);
            _allocator = Allocator.None;
        }

        public int Increment(int uniformIndex)
        {
            return _uniformCounter.Increment(uniformIndex);
        }

        public int Decrement(int uniformIndex)
        {
            return _uniformCounter.Decrement(uniformIndex);
        }

        public int Get(int uniformIndex)
        {
            return _uniformCounter.Get(uniformIndex);
        }

        public void Set(int uniformIndex, int count)
        {
            _uniformCounter.Set(uniformIndex, count);
        }

        public void Clear()
        {
            _uniformCounter.Clear();
        }

        public JobHandle Clear(JobHandle jobHandle)
        {
            // The job gets a copy of this struct and runs after jobHandle; the counts are cleared
            // only once the returned handle completes.
            return ClearJob.Get(this).Schedule(jobHandle);
        }

        public Concurrent AsConcurrent()
        {
            // The Concurrent struct receives the wrapped counter value but not the allocator, so
            // it cannot dispose the counter.
            return new Concurrent(_uniformCounter);
        }

        public struct Concurrent
        {
            private UnsafeUniformCounter _uniformCounter;

            internal Concurrent(UnsafeUniformCounter uniformCounter)
            {
                _uniformCounter = uniformCounter;
            }

            public int Increment(int uniformIndex)
            {
                // Calls AtomicIncrement rather than Increment, so it pairs with other Concurrent
                // calls made from parallel jobs.
                return _uniformCounter.AtomicIncrement(uniformIndex);
            }
            
            public int Add(int uniformIndex, int count)
            {
                // Adds count in a single atomic call rather than through repeated increments.
                return _uniformCounter.AtomicAdd(uniformIndex, count);
            }

            public int Decrement(int uniformIndex)
            {
                return _uniformCounter.AtomicDecrement(uniformIndex);
            }
        }
        
        [BurstCompile]
        private struct ClearJob : IJob
        {
            /// <summary>
            /// The container is held by value so the job can call Clear on it inside Execute.
            /// </summary>
            private NativeUniformCounter _counter;

            public static ClearJob Get(NativeUniformCounter counter)
            {
                return new ClearJob() { _counter = counter };
            }
            
            public void Execute()
            {
                _counter.Clear();
            }
        }
    }
}
