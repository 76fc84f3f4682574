/*
 * Gives a typed handle to an UnsafeBlock header that itself lives in native memory. Every copy of
 * the wrapper, including those handed to parallel writers, therefore sees the same header, and a
 * Resize through one copy is seen by all. Creation allocates the header and then the element
 * buffer with one allocator, and Destroy must free both with that same allocator. Reads, writes
 * and copies forward to the block with T fixed by the wrapper. The copy methods size their work in
 * bytes from the type handle's SizeOf.
 */
using System.Diagnostics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs.LowLevel.Unsafe;
using Unity.Mathematics;

namespace Utility.NativeContainers.MemoryManagement
{
    public unsafe struct UnsafeBlockWrapper<T> where T : unmanaged
    {
        /// <summary>
        /// The attribute lets job structs carry this raw pointer. It points at the shared block
        /// header, not at the elements.
        /// </summary>
        [NativeDisableUnsafePtrRestriction]
        private UnsafeBlock* _memoryBlock;
        
        /// <summary>
        /// This dereferences the header, so the wrapper must have been created first.
        /// </summary>
        internal int Length => (*_memoryBlock).Length;

        /// <summary>
        /// The null test comes first so a default or destroyed wrapper returns false instead of
        /// dereferencing null.
        /// </summary>
        internal bool IsCreated => _memoryBlock != null && (*_memoryBlock).IsCreate;
        
        private UnsafeBlockWrapper(UnsafeBlock* memoryBlock)
        {
            _memoryBlock = memoryBlock;
        }

        /// <summary>
        /// This method does not clear the element buffer. Callers that need zeros use
        /// CreateCleanInternal or call Clear afterwards, as UnsafeUniformCounter does.
        /// </summary>
        internal static UnsafeBlockWrapper<T> CreateInternal(int length, Allocator allocator)
        {
            var blockWrapperPointer = UnsafeMemoryExtensions.Allocate<UnsafeBlock>(allocator);
            
            var typeHandle = MemoryTypeHandle.GetTypeHandle<T>();
            var pointer = UnsafeMemoryExtensions.Allocate(typeHandle, length, allocator);
            
            *blockWrapperPointer = new UnsafeBlock(typeHandle, length, pointer);
            
            return new UnsafeBlockWrapper<T>(blockWrapperPointer);
        }
        
        /// <summary>
        /// Only the header is allocated here. CreateClean allocates and zero-fills the element
        /// buffer with the same allocator.
        /// </summary>
        internal static UnsafeBlockWrapper<T> CreateCleanInternal(int length, Allocator allocator)
        {
            var blockWrapperPtr = UnsafeMemoryExtensions.Allocate<UnsafeBlock>(allocator);
            
            *blockWrapperPtr = UnsafeBlock.CreateClean<T>(length, allocator);
            
            return new UnsafeBlockWrapper<T>(blockWrapperPtr);
        }
        
        /// <summary>
        /// The elements are freed before the header, because their pointer is read through the
        /// header. Only the wrapper passed by ref is nulled, so other copies must not be used
        /// afterwards.
        /// </summary>
        internal static void Destroy(ref UnsafeBlockWrapper<T> blockWrapper, Allocator allocator)
        {
            UnsafeUtility.Free((*blockWrapper._memoryBlock).Ptr, allocator);
            UnsafeUtility.Free(blockWrapper._memoryBlock, allocator);
            blockWrapper._memoryBlock = null;
        }
        

        internal bool IsInRange(int index)
        {
            return (*_memoryBlock).IsInRange(index);
        }
        
        internal T Read(int index)
        {
            return (*_memoryBlock).Read<T>(index);
        }

        internal ref T ReadRef(int index)
        {
            return ref (*_memoryBlock).ReadRef<T>(index);
        }

        internal void Write(int index, T item)
        {
            (*_memoryBlock).Write(index, item);
        }

        internal MemoryMarkup GetMarkup(int offset, int length)
        {
            return new MemoryMarkup(offset, length);
        }
        
        /// <summary>
        /// The header is passed by value, so it reflects the buffer as it is at the time of this
        /// call.
        /// </summary>
        public UnsafeMarkupWrapper<T> GetMarkupWrapper(MemoryMarkup memoryMarkup)
        {
            return new UnsafeMarkupWrapper<T>(*_memoryBlock, memoryMarkup);
        }
        
        public UnsafeMarkupWrapper<T> GetMarkupWrapper(int offset, int length)
        {
            return new UnsafeMarkupWrapper<T>(*_memoryBlock, new MemoryMarkup(offset, length));
        }
        
        
        /// <summary>
        /// Allocates a new buffer, copies the overlap when withCopy is set, replaces the shared
        /// header in place, then frees the old buffer. For example, 10 ints resized to 16 copy 40
        /// bytes, and resized to 4 they copy 16. The allocator must be the one the buffer was made
        /// with.
        /// </summary>
        internal void Resize(int length, Allocator allocator, bool withCopy = true)
        {
            var newPointer = UnsafeMemoryExtensions.AllocateClean((*_memoryBlock).TypeHandle, length, allocator);
            
            var scrPtr = (*_memoryBlock).Ptr;
            var bytes = math.min((*_memoryBlock).Length, length) * (*_memoryBlock).TypeHandle.SizeOf;
            
            if (withCopy)
                UnsafeUtility.MemCpy(newPointer, scrPtr, bytes);
            
            *_memoryBlock = new UnsafeBlock((*_memoryBlock).TypeHandle, length, newPointer);
            // The old buffer is freed last, because the copy reads from it.
            UnsafeUtility.Free(scrPtr, allocator);
        }
        
        /// <summary>
        /// Fills the whole new buffer with perSet, then copies the overlap on top, so only cells
        /// beyond the old length keep the fill. The byte repeats in every byte of an element, so
        /// 0xFF turns each int into -1.
        /// </summary>
        internal void Resize(int length, byte perSet, Allocator allocator)  
        {
            var newPointer = UnsafeMemoryExtensions.Allocate((*_memoryBlock).TypeHandle, length, allocator);

            var scrPtr = (*_memoryBlock).Ptr;
            var bytes = math.min((*_memoryBlock).Length, length) * (*_memoryBlock).TypeHandle.SizeOf;
            
            UnsafeUtility.MemSet(newPointer, perSet, length * (*_memoryBlock).TypeHandle.SizeOf);
            UnsafeUtility.MemCpy(newPointer, scrPtr, bytes);
            
            *_memoryBlock = new UnsafeBlock((*_memoryBlock).TypeHandle, length, newPointer);
            UnsafeUtility.Free(scrPtr, allocator);
        }

        internal void Clear()
        {
            UnsafeUtility.MemClear((*_memoryBlock).Ptr, (*_memoryBlock).Length * (*_memoryBlock).TypeHandle.SizeOf);
        }
        
        /// <summary>
        /// Clears one of 16 slices of ceil(Length / 16) elements each, so part indices 0 to 15
        /// together cover the whole block. For example, with Length 100 and 4-byte items each slice
        /// is 7 items, or 28 bytes. Part 14 starts at byte 392 and is cut to the last 8 bytes, and
        /// part 15 does nothing.
        /// </summary>
        internal void Clear(int partIndex)
        {
            int clearPartLength = (int) math.ceil((*_memoryBlock).Length / 16f); // 16 magic predefined
            int maxBlockByteSize = (*_memoryBlock).Length * (*_memoryBlock).TypeHandle.SizeOf;
            
            int clearOffsetByte = clearPartLength * (*_memoryBlock).TypeHandle.SizeOf * partIndex;
            int clearPartByteSize = clearPartLength * (*_memoryBlock).TypeHandle.SizeOf;
            
            // A part that starts at or past the end does nothing. With Length 3, each part holds
            // one item, so parts 3 to 15 return here.
            if (clearOffsetByte >= maxBlockByteSize) 
                return;

            // The last partial slice is cut to the bytes that remain.
            if (maxBlockByteSize - clearOffsetByte < clearPartByteSize) 
                clearPartByteSize = maxBlockByteSize - clearOffsetByte;

            if (clearPartByteSize > 0)
                UnsafeUtility.MemClear((byte*) (*_memoryBlock).Ptr + clearOffsetByte, clearPartByteSize);
        }
        
        internal void MemSet(byte b)
        {
            UnsafeUtility.MemSet((*_memoryBlock).Ptr, b, (*_memoryBlock).Length * (*_memoryBlock).TypeHandle.SizeOf);
        }
        
        /// <summary>
        /// Copies only the overlap of the two lengths.
        /// </summary>
        internal void CopyFrom(UnsafeBlockWrapper<T> scr)
        {
            var countBytes = math.min((*_memoryBlock).Length, (*scr._memoryBlock).Length) * (*_memoryBlock).TypeHandle.SizeOf;
            UnsafeUtility.MemCpy((*_memoryBlock).Ptr, (*scr._memoryBlock).Ptr, countBytes);
        }
        
        internal void CopyFrom(UnsafeBlock scr, int dstIdx)
        {
            (*_memoryBlock).CopyFrom<T>(scr, dstIdx);
        }
        
        /// <summary>
        /// Copies only the overlap of this block and the array.
        /// </summary>
        internal void CopyFrom(NativeArray<T> scr)
        {
            var countBytes = math.min((*_memoryBlock).Length, scr.Length) * (*_memoryBlock).TypeHandle.SizeOf;
            UnsafeUtility.MemCpy((*_memoryBlock).Ptr, scr.GetUnsafeReadOnlyPtr(), countBytes);
        }
        
        /// <summary>
        /// Nothing is clamped here, so dstIndex + length must not exceed Length and length must not
        /// exceed scr.Length.
        /// </summary>
        internal void CopyFrom(NativeArray<T> scr, int dstIndex, int length) 
        {
            var countBytes = length * (*_memoryBlock).TypeHandle.SizeOf;
            UnsafeUtility.MemCpy((T*)(*_memoryBlock).Ptr + dstIndex, scr.GetUnsafeReadOnlyPtr(), countBytes);
        }
        
        /// <summary>
        /// Like the NativeArray overload, this copies length elements from the start of the
        /// markup's memory to dstIndex, without clamping.
        /// </summary>
        internal void CopyFrom(UnsafeMarkupWrapper<T> scr, int dstIndex, int length)
        {
            var countBytes = length * (*_memoryBlock).TypeHandle.SizeOf;
            UnsafeUtility.MemCpy((T*)(*_memoryBlock).Ptr + dstIndex, scr.AsUnsafePtr(), countBytes);
        }
        
        
        /// <summary>
        /// Always writes to the start of dst. length must fit both dst and this block.
        /// </summary>
        public void CopyTo(NativeArray<T> dst, int length)
        {
            var countBytes = length * (*_memoryBlock).TypeHandle.SizeOf;
            UnsafeUtility.MemCpy(dst.GetUnsafePtr(), (*_memoryBlock).Ptr, countBytes);
        }
        
        /// <summary>
        /// scrOffset is counted in elements of T.
        /// </summary>
        public void CopyTo(NativeArray<T> dst, int scrOffset, int length)
        {
            var countBytes = length * (*_memoryBlock).TypeHandle.SizeOf;
            var scrPtr = (T*) (*_memoryBlock).Ptr + scrOffset;
            UnsafeUtility.MemCpy(dst.GetUnsafePtr(), scrPtr, countBytes);
        }
        
        /// <summary>
        /// Allocator.None means the array does not own the buffer. It needs no Dispose and must not
        /// be used after Resize or Destroy replaces or frees the buffer.
        /// </summary>
        public NativeArray<T> AsNativeArray(int length)
        {
            return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>((*_memoryBlock).Ptr, length, Allocator.None);
        }

        public NativeArray<T> AsNativeArray()
        {
            return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>((*_memoryBlock).Ptr, (*_memoryBlock).Length, Allocator.None);
        }
        
        
        private static void CheckAllocator(Allocator allocator) 
        { }
        
        private static void CheckCapacity(int capacity) { }
        
        internal void CheckPointer() { }

        internal void CheckMemoryBlock() { }

        
        //Debug
        internal void CheckIndex(int index) { }
        
        void CheckLength(int length) { }

        public void CheckRange(int index, int length) { (*_memoryBlock).CheckRange(index, length); }

        void CheckMarkup(int index, int length) { }
        

    }
}
