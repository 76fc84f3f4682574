/*
 * Gives an untyped view of one contiguous native allocation: a pointer, an element count, and the
 * type handle that turns counts into byte sizes. Typed access casts the pointer to T* on each
 * call, so the caller must pass the T the block was made with. The struct is readonly and passed
 * by value, so every copy points at the same memory.
 */
using System.Diagnostics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs.LowLevel.Unsafe;
using Unity.Mathematics;

namespace Utility.NativeContainers.MemoryManagement
{
    public unsafe readonly struct UnsafeBlock
    {
        public readonly MemoryTypeHandle TypeHandle;
        public readonly int Length;
        public readonly void* Ptr;
        
        /// <summary>
        /// A block with zero length counts as not created, even if its pointer is set.
        /// </summary>
        public bool IsCreate => Ptr != null && Length > 0;
        
        public UnsafeBlock(MemoryTypeHandle typeHandle, int length, void* ptr)
        {
            TypeHandle = typeHandle;
            Length = length;
            Ptr = ptr;
        }
        

        public static UnsafeBlock CreateClean<T>(int length, Allocator allocator) where T : unmanaged
        {
            var typeHandle = MemoryTypeHandle.GetTypeHandle<T>();
            // The byte size is element size times count. For example, ten 4-byte ints need 40
            // bytes.
            var sizeInBytes = typeHandle.SizeOf * length;
            var ptr = UnsafeUtility.MallocTracked(sizeInBytes, typeHandle.AlignOf, allocator, 0);
            UnsafeUtility.MemClear(ptr, sizeInBytes);
            
            return new UnsafeBlock(typeHandle, length, ptr);
        }
        
        /// <summary>
        /// There is no bounds check here. The index counts elements of T, not bytes.
        /// </summary>
        public T Read<T>(int index) where T : unmanaged
        {
            return ((T*) Ptr)[index];
        }
        
        public ref T ReadRef<T>(int index) where T : unmanaged
        {
            return ref ((T*) Ptr)[index];
        }

        internal void Write<T>(int index, T item) where T : unmanaged
        {
            ((T*) Ptr)[index] = item;
        }
        
        public bool IsInRange(int itemIndex)
        {
            return itemIndex >= 0 && itemIndex < Length;
        }


        public void CopyFrom(UnsafeBlock unsafeBlock)
        {
            // Copies only the overlap of the two lengths, sized with this block's element size.
            // For example, lengths 8 and 5 of 4-byte items copy 20 bytes.
            var countBytes = math.min(Length, unsafeBlock.Length) * TypeHandle.SizeOf;
            UnsafeUtility.MemCpy(Ptr, unsafeBlock.Ptr, countBytes);
        }
        
        public void CopyFrom<T>(UnsafeBlock source, int dstIndex) where T : unmanaged
        {
            var countBytes = math.min(Length, source.Length) * TypeHandle.SizeOf;
            // The byte count does not account for dstIndex, so the caller must keep dstIndex plus
            // the copied items within Length.
            UnsafeUtility.MemCpy((T*) Ptr + dstIndex, source.Ptr, countBytes);
        }
        
        public void CopyFrom<T>(UnsafeBlock source, int scrOffset, int dstOffset, int lenght) where T : unmanaged
        {
            // Both offsets and the length are in elements of T. The length becomes bytes through
            // this block's SizeOf.
            UnsafeUtility.MemCpy((T*) Ptr + dstOffset, (T*) source.Ptr + scrOffset, lenght * TypeHandle.SizeOf);
        }
        
        
        public void CheckMemoryBlock() { }
        
        
        //Debug
        public void CheckIndex(int index) { }
        public void CheckRange(int index, int length) { }

        public void CheckMemoryTypeHandle(MemoryTypeHandle typeHandle) { }
    }
}
