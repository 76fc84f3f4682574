/*
 * Keeps one counter group per type index. Each group holds one counter per uniform space (a
 * layer), with as many cells as that space's Length. Get reads a single cell, and ParallelWriter
 * changes cells with atomic operations. The spaces passed in are copied into native memory and can
 * be read back through SpacesAsNativeArray. Dispose frees the nested allocations from the
 * innermost outwards, using the allocator given at construction.
 */
using System;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs.LowLevel.Unsafe;
using Utility.NativeContainers.MemoryManagement;
using Utility.Uniform;

namespace Utility.NativeContainers.UniformContainers
{
    [NativeContainer]
    public struct NativeUniformTypeCounterLayout : IDisposable
    {
        private Allocator _allocator;
        private UnsafeBlockWrapper<UnsafeUniformCounterGroup> _uniformCounterGroups;
        private UnsafeBlockWrapper<UniformSpace> _uniformSpaces;

        /// <summary>
        /// Returns false after Dispose, because Destroy nulls the wrapper's pointer.
        /// </summary>
        public bool IsCreated => _uniformCounterGroups.IsCreated;

        /// <summary>
        /// groupCapacity is the number of type indices, and every group gets the same layers. For
        /// example, capacity 3 with spaces of lengths 8 and 4 makes 3 groups, each with counters of
        /// 8 and 4 cells, all starting at 0.
        /// </summary>
        public NativeUniformTypeCounterLayout(int groupCapacity, NativeArray<UniformSpace> uniformSpaces, Allocator allocator)
        {
            _allocator = allocator;
            
            _uniformSpaces = UnsafeBlockWrapper<UniformSpace>.CreateInternal(uniformSpaces.Length, allocator);
            
            for (int i = 0; i < uniformSpaces.Length; i++)
                _uniformSpaces.Write(i, uniformSpaces[i]);

            _uniformCounterGroups = UnsafeBlockWrapper<UnsafeUniformCounterGroup>.CreateInternal(groupCapacity, allocator);
            
            for (int i = 0; i < groupCapacity; i++)
                _uniformCounterGroups.Write(i, UnsafeUniformCounterGroup.CreateInternal(uniformSpaces, allocator));
        }

        /// <summary>
        /// typeIndex picks the group, layerIndex the counter and uniformIndex the cell. None of
        /// them is bounds-checked here.
        /// </summary>
        public int Get(int typeIndex, int layerIndex, in int uniformIndex)
        {
            return _uniformCounterGroups.Read(typeIndex).Get(layerIndex, uniformIndex);
        }

        /// <summary>
        /// The groups are destroyed first, because their headers live inside _uniformCounterGroups.
        /// ReadRef lets each Destroy null the stored group itself rather than a copy.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < _uniformCounterGroups.Length; i++)
                UnsafeUniformCounterGroup.Destroy(ref _uniformCounterGroups.ReadRef(i), _allocator);
            
            UnsafeBlockWrapper<UnsafeUniformCounterGroup>.Destroy(ref _uniformCounterGroups, _allocator);
            UnsafeBlockWrapper<UniformSpace>.Destroy(ref _uniformSpaces, _allocator);
            
            _allocator = Allocator.None;
        }

        /// <summary>
        /// The view shares the layout's memory and is valid only until Dispose.
        /// </summary>
        public NativeArray<UniformSpace> SpacesAsNativeArray()
        {
            return _uniformSpaces.AsNativeArray();
        }
        
        /// <summary>
        /// The writer copies the wrapper, which shares the header pointer, so its changes land in
        /// this layout's counters. It must not be used after Dispose.
        /// </summary>
        public ParallelWriter AsParallelWriter()
        {
            return new ParallelWriter(_uniformCounterGroups);
        }

        public struct ParallelWriter
        {
            private UnsafeBlockWrapper<UnsafeUniformCounterGroup> _uniformCounterGroups;

            internal ParallelWriter(UnsafeBlockWrapper<UnsafeUniformCounterGroup> uniformCounterGroups)
            {
                _uniformCounterGroups = uniformCounterGroups;
            }

            public void Increment(int typeIndex, int layerIndex, int uniformIndex)
            {
                _uniformCounterGroups.CheckPointer();
                _uniformCounterGroups.CheckMemoryBlock();
                
                // Read copies the group struct, but the group holds only pointer-backed wrappers,
                // so the atomic change still reaches the shared cell and total.
                _uniformCounterGroups.Read(typeIndex).AtomicIncrement(layerIndex, uniformIndex);
            }
        
            public void Decrement(int typeIndex, int layerIndex, int uniformIndex)
            {
                _uniformCounterGroups.CheckPointer();
                _uniformCounterGroups.CheckMemoryBlock();
                
                _uniformCounterGroups.Read(typeIndex).AtomicDecrement(layerIndex, uniformIndex);
                
            }
        }
    }
}
