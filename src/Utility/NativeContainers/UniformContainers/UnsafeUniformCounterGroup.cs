/*
 * Bundles one UnsafeUniformCounter per layer, sized from a list of uniform spaces, and routes
 * layer-and-cell operations to the matching counter. The counters are stored in a pointer-backed
 * block. Reading one out with Read gives a copy that still points at the same cells and total, so
 * changes made through it persist. LayersLength records how many counters were created and bounds
 * Clear and Destroy.
 */
using Unity.Collections;
using Utility.NativeContainers.MemoryManagement;
using Utility.Uniform;

namespace Utility.NativeContainers.UniformContainers
{
    public struct UnsafeUniformCounterGroup
    {
        private UnsafeBlockWrapper<UnsafeUniformCounter> _counterLayouts;
        /// <summary>
        /// This must match the block's length, because Clear and Destroy loop up to it rather than
        /// the block's own Length.
        /// </summary>
        public int LayersLength;
        
        /// <summary>
        /// Each space's Length becomes one counter's cell count. For example, spaces of lengths 8
        /// and 4 give layer 0 eight cells and layer 1 four, all starting at 0.
        /// </summary>
        public static UnsafeUniformCounterGroup CreateInternal(NativeArray<UniformSpace> uniformSizes, Allocator allocator)
        {
            var layerBlock = UnsafeBlockWrapper<UnsafeUniformCounter>.CreateInternal(uniformSizes.Length, allocator);
            
            for (int i = 0; i < uniformSizes.Length; i++)
            {
                var uniformCounter = UnsafeUniformCounter.CreateInternal(uniformSizes[i].Length, allocator);
                layerBlock.Write(i, uniformCounter);
            }
            
            return new UnsafeUniformCounterGroup
            {
                _counterLayouts = layerBlock,
                LayersLength = uniformSizes.Length
            };
        }

        /// <summary>
        /// Each counter's memory is freed before the block that holds the counter headers. ReadRef
        /// lets Destroy null the stored counter's wrappers in place.
        /// </summary>
        public static void Destroy(ref UnsafeUniformCounterGroup counterGroup, Allocator allocator)
        {
            for (int i = 0; i < counterGroup.LayersLength; i++)
            {
                UnsafeUniformCounter.Destroy(ref counterGroup._counterLayouts.ReadRef(i), allocator);
            }
            
            UnsafeBlockWrapper<UnsafeUniformCounter>.Destroy(ref counterGroup._counterLayouts, allocator);
        }

        /// <summary>
        /// Clearing through the copy that Read returns still zeroes the shared cells and totals.
        /// </summary>
        internal void Clear()
        {
            _counterLayouts.CheckPointer();
            _counterLayouts.CheckMemoryBlock();
            
            for (int i = 0; i < LayersLength; i++)
                _counterLayouts.Read(i).Clear();
        }
        
        /// <summary>
        /// The counter's return value is discarded, so callers cannot learn the new count from this
        /// call.
        /// </summary>
        internal void Increment(int layerIndex, int uniformIndex)
        {
            _counterLayouts.CheckPointer();
            _counterLayouts.CheckMemoryBlock();
            
            _counterLayouts.Read(layerIndex).Increment(uniformIndex);
        }
        
        internal void Decrement(int layerIndex, int uniformIndex)
        {
            _counterLayouts.CheckPointer();
            _counterLayouts.CheckMemoryBlock();
            
            _counterLayouts.Read(layerIndex).Decrement(uniformIndex);
        }
        
        
        
        
        /// <summary>
        /// Interlocked operations make parallel calls on the same cell safe to combine, even though
        /// each call reads out its own copy of the counter.
        /// </summary>
        internal void AtomicIncrement(int layerIndex, int uniformIndex)
        {
            _counterLayouts.CheckPointer();
            _counterLayouts.CheckMemoryBlock();

            _counterLayouts.Read(layerIndex).AtomicIncrement(uniformIndex);
        }
        
        internal void AtomicDecrement(int layerIndex, int uniformIndex)
        {
            _counterLayouts.CheckPointer();
            _counterLayouts.CheckMemoryBlock();

            _counterLayouts.Read(layerIndex).AtomicDecrement(uniformIndex);
        }
        
        
        

        /// <summary>
        /// Neither layerIndex nor uniformIndex is bounds-checked here.
        /// </summary>
        internal int Get(int layerIndex, int uniformIndex)
        {
            _counterLayouts.CheckPointer();
            _counterLayouts.CheckMemoryBlock();
            
            return _counterLayouts.Read(layerIndex).Get(uniformIndex);
        }

        

    }
}
