/*
 * Frees native memory from a job that runs after given dependencies, so callers can release
 * allocations without first completing earlier jobs on the main thread. Each static Dispose wraps
 * the pointer and allocator in a small data struct, schedules the job and returns its handle.
 * After scheduling, the memory must not be touched, and any code that needs it gone must wait on
 * that handle. DisposeReferenceContainerJob handles a pointer to a pointer and frees both blocks.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Utility.NativeContainers;
using Attributes;

namespace Utility.Jobs
{
    /// <summary>
    /// Deferred job destruction of native containers.
    /// </summary>
    [BurstCompile]
    public readonly struct DisposeContainerJob : IJob
    {
        /// <summary>
        /// Light wrapper for container data.
        /// </summary>
        private readonly DisposeContainerData _disposeContainerData;

        private DisposeContainerJob(DisposeContainerData disposeContainerData)
        {
            _disposeContainerData = disposeContainerData;
        }
        
        /// <summary>
        /// jobHandle defaults to no dependency, which lets the free run as soon as a worker picks
        /// it up. Pass the handle of every job still reading ptr.
        /// </summary>
        public static unsafe JobHandle Dispose(void* ptr, Allocator allocator, JobHandle jobHandle = default)
        {
            var job = new DisposeContainerJob(new DisposeContainerData(ptr, allocator));
            return job.Schedule(jobHandle);
        }
        
        [ExcludeFromDocs]
        public void Execute()
        {
            _disposeContainerData.Dispose();
        }
        
        [ExcludeFromDocs]
        private readonly struct DisposeContainerData
        {
            private readonly Allocator _allocator;
            /// <summary>
            /// The job safety system rejects raw pointer fields in job structs unless they carry
            /// this attribute.
            /// </summary>
            [NativeDisableUnsafePtrRestriction]
            private readonly unsafe void* _ptr;

            public unsafe DisposeContainerData(void* ptr, Allocator allocator)
            {
                _allocator = allocator;
                _ptr = ptr;
            }

            public unsafe void Dispose()
            {
                // FreeTracked must receive the same allocator the block was allocated with.
                UnsafeUtility.FreeTracked(_ptr, _allocator);
            }
        }
    }
    
    /// <summary>
    /// Deferred job destruction of references native containers.
    /// </summary>
    [BurstCompile]
    public readonly struct DisposeReferenceContainerJob : IJob
    {
        /// <summary>
        /// Light wrapper for reference container data.
        /// </summary>
        private readonly DisposeReferenceContainerData _containerData;

        private DisposeReferenceContainerJob(DisposeReferenceContainerData containerData)
        {
            _containerData = containerData;
        }
        
        /// <summary>
        /// Here ptr points to a block that itself holds a pointer, and both blocks are freed by the
        /// scheduled job.
        /// </summary>
        public static unsafe JobHandle Dispose(void** ptr, Allocator allocator, JobHandle jobHandle = default)
        {
            var job = new DisposeReferenceContainerJob(new DisposeReferenceContainerData(ptr, allocator));
            return job.Schedule(jobHandle);
        }
        
        [ExcludeFromDocs]
        public void Execute()
        {
            _containerData.Dispose();
        }

        private readonly struct DisposeReferenceContainerData
        {
            private readonly Allocator _allocator;
            [NativeDisableUnsafePtrRestriction]
            private readonly unsafe void** _ptr;

            public unsafe DisposeReferenceContainerData(void** ptr, Allocator allocator)
            {
                _ptr = ptr;
                _allocator = allocator;
            }
            
            [ExcludeFromDocs]
            public unsafe void Dispose()
            {
                // The inner block is freed first because its address is read out of the outer
                // block. A null inner pointer is skipped, so an outer block whose content was
                // never allocated is still released.
                if (*_ptr != null)
                    UnsafeUtility.FreeTracked(*_ptr, _allocator);

                UnsafeUtility.FreeTracked(_ptr, _allocator);
            }
        }
    }
}
