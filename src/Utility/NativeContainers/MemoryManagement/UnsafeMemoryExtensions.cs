/*
 * Allocates native memory for one unmanaged value, or for a run of elements described by a
 * MemoryTypeHandle, optionally zero-filled. The caller owns each block and frees it with the same
 * allocator.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Debug = UnityEngine.Debug;

namespace Utility.NativeContainers.MemoryManagement
{
    public static class UnsafeMemoryExtensions
    {
        /// <summary>
        /// Выделяет указанное количество байтов.
        /// </summary>
        /// <param name="allocator">Тип аллокации памяти.</param>
        internal static unsafe T* Allocate<T>(Allocator allocator) where T : unmanaged
        {
            // Size and alignment come from T, so the block fits exactly one T. Its contents are
            // left uninitialized.
            return (T*)UnsafeUtility.Malloc(UnsafeUtility.SizeOf<T>(), UnsafeUtility.AlignOf<T>(), allocator);
        }

        internal static unsafe void* Allocate(this MemoryTypeHandle memoryTypeHandle, int length, Allocator allocator)
        {
            // The byte count is length times element size, aligned to the handle's AlignOf. For
            // example, length 4 with SizeOf 12 gives 48 bytes, left uninitialized.
            return UnsafeUtility.Malloc(length * memoryTypeHandle.SizeOf, memoryTypeHandle.AlignOf, allocator);
        }

        /// <summary>
        /// Выделяет указанное количество байтов с очисткой выделенных блоков памяти.
        /// </summary>
        /// <param name="allocator">Тип аллокации памяти.</param>
        internal static unsafe T* AllocateClean<T>(Allocator allocator) where T : unmanaged
        {
            void* allocMemory = UnsafeUtility.Malloc(UnsafeUtility.SizeOf<T>(), UnsafeUtility.AlignOf<T>(), allocator);
            // Malloc doesn't clear memory, so this zeroing is what gives the value a default
            // state.
            UnsafeUtility.MemClear(allocMemory, UnsafeUtility.SizeOf<T>());
            
            return (T*)allocMemory;
        }

        internal static unsafe void* AllocateClean(this MemoryTypeHandle memoryTypeHandle, int length, Allocator allocator)
        {
            // This is the same size Allocate computes, so the whole block gets cleared.
            int sizeMemory = length * memoryTypeHandle.SizeOf;
            void* allocMemory = memoryTypeHandle.Allocate(length, allocator);
            UnsafeUtility.MemClear(allocMemory, sizeMemory);
            
            return allocMemory;
        }
    }
}
