using System;
using System.Diagnostics;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;

namespace Utility.NativeContainers.MemoryManagement
{
    /// <summary>
    /// Безопасно-небезопасная обертка для аллокации на платформе с единственным указателем без ссылки на память.
    /// </summary>
    /// <typeparam name="T">Тип данных в памяти.</typeparam>
    internal struct UnsafeDataWrapper<T> where T : unmanaged
    {
        private bool _scheduleDestroy;
        private JobHandle _destroyHandle;
        [NativeDisableUnsafePtrRestriction]
        private unsafe T* _data;

        /// <summary>
        /// Произвольный указатель памяти.
        /// </summary>
        internal unsafe T* DataPtr => _data;

        /// <summary>
        /// The value in memory, readable and writable in place.
        /// </summary>
        internal unsafe ref T Data => ref *_data;

        /// <summary>
        /// Counts as created while a scheduled free's dependency has not completed, or while the
        /// pointer is non-null.
        /// </summary>
        public unsafe bool IsCreated => _scheduleDestroy && !_destroyHandle.IsCompleted || (nuint)_data != 0;
        
        /// <summary>
        /// Создает обертку с выделенной памятью по указанному типу аллокации.
        /// </summary>
        /// <param name="allocator">Аллокатор.</param>
        internal static unsafe UnsafeDataWrapper<T> Create(Allocator allocator)
        {
            // The memory is zeroed, so reading before any write gives default(T).
            return new UnsafeDataWrapper<T>
            {
                _data = UnsafeMemoryExtensions.AllocateClean<T>(allocator),
                _destroyHandle = default,
                _scheduleDestroy = false
            };
        }

        /// <summary>
        /// Создает обертку с выделенной памятью и сеттером значения, по указанному типу аллокации.
        /// </summary>
        /// <param name="allocator">Аллокатор.</param>
        internal static unsafe UnsafeDataWrapper<T> Create(T data, Allocator allocator)
        {
            // The memory is not cleared because the next line overwrites the whole value.
            T* pData = UnsafeMemoryExtensions.Allocate<T>(allocator);
            *pData = data;
            
            return new UnsafeDataWrapper<T>
            {
                _data = pData,
                _destroyHandle = default,
                _scheduleDestroy = false
            };
        }

        /// <summary>
        /// Освобождает указатели памяти.
        /// </summary>
        /// <param name="allocator">Аллокатор.</param>
        internal static unsafe void Destroy(ref UnsafeDataWrapper<T> dataWrapper, Allocator allocator)
        {
            // The allocator must be the one passed to Create. The memory is freed on the calling
            // thread straight away.
            UnsafeUtility.FreeTracked(dataWrapper._data, allocator);
            
            // Nulling the pointer makes IsCreated false once no scheduled free is pending.
            dataWrapper._data = null;
        }

        /// <summary>
        /// Frees the memory in a job that runs after jobHandle, so jobs still reading the data
        /// finish first. The returned handle completes when the memory is freed.
        /// </summary>
        internal static unsafe JobHandle Destroy(ref UnsafeDataWrapper<T> dataWrapper, Allocator allocator, JobHandle jobHandle)
        {
            // The flag and handle keep IsCreated true until the dependency completes.
            dataWrapper._scheduleDestroy = true;
            dataWrapper._destroyHandle = jobHandle;
            
            // The job copies the raw pointer, so the free still runs if this wrapper is copied or
            // goes out of scope.
            JobHandle destroyHandle = new DisposeMemoryDataShellJob(dataWrapper._data, allocator).Schedule(jobHandle);
            dataWrapper._data = null;
            return destroyHandle;
        }
        
        /// <summary>
        /// Runs only when collections checks are compiled in. Release builds skip the call
        /// entirely.
        /// </summary>
        [Conditional("ENABLE_UNITY_COLLECTIONS_CHECKS")]
        internal void CheckPointer()
        {
            if (!IsCreated)
                throw new NullReferenceException("Memory data pointer is null.");
        }

        /// <summary>
        /// The free is a separate Burst job so memory can be released on a worker thread after its
        /// users finish.
        /// </summary>
        [BurstCompile]
        private readonly struct DisposeMemoryDataShellJob : IJob
        {
            private readonly Allocator _allocator;
            [NativeDisableUnsafePtrRestriction]
            private readonly unsafe void* _memoryData;

            public unsafe DisposeMemoryDataShellJob(void* memoryData, Allocator allocator)
            {
                // The allocator must match the one used to allocate the memory, or the tracked
                // free goes to the wrong allocator.
                _allocator = allocator;
                _memoryData = memoryData;
            }
            
            public unsafe void Execute()
            {
                // The job owns this pointer once scheduled. No other code should free it too.
                UnsafeUtility.FreeTracked(_memoryData, _allocator);
            }
        }
    }
}
