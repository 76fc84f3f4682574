/*
 * Keeps its own copy of an int cost map for one generation region in unmanaged memory. The
 * constructor allocates a header block and a separate int buffer, copies the caller's data, and
 * records the region and allocator in the header. The indexer reads cells with null and range
 * checks, and Dispose frees both blocks with the stored allocator. Every copy of this struct
 * shares the same header pointer, so Dispose must be called exactly once across all copies.
 */
using System;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;

namespace Utility
{
    /// <summary>
    /// Holds cost field for specific agent region
    /// </summary>
    public struct CostMapKeeper : IDisposable
    {
        /// <summary>
        /// Unmanaged header holding the buffer pointer, its element count, the region and the
        /// allocator that freeing must use.
        /// </summary>
        private unsafe struct MapKeeperData
        {
            public unsafe int* RegionCostMap;
            public int Length;

            public GenerationRegionData Region;
            public Allocator Allocator;
        }
        
        [NativeDisableUnsafePtrRestriction] private unsafe MapKeeperData* keeperData;
        
        #region PROPERTIES

        /// <summary>
        /// These properties dereference the header with no null check, so they need a keeper that
        /// has been constructed and not yet disposed.
        /// </summary>
        public unsafe GenerationRegionData RegionGenerationData => keeperData->Region;
        public unsafe int Length => keeperData->Length;
        public unsafe int this[int idx]
        {
            get
            {
                if (keeperData == null)
                {
                    throw new NullReferenceException("Cost field not initialized!");
                }

                if (keeperData->RegionCostMap == null)
                {
                    throw new NullReferenceException("RegionCostMap not initialized!");
                }
                
                // Valid indexes run from 0 to Length - 1. With Length 100, index 99 is read and
                // index 100 throws.
                if (idx < 0 || idx >= keeperData->Length)
                {
                    throw new ArgumentOutOfRangeException(
                        $"Index {idx} should bew within region cost map range {keeperData->Length}!");
                }

                return UnsafeUtility.ReadArrayElement<int>(keeperData->RegionCostMap, idx);
            }
        }
        
        #endregion

        /// <summary>
        /// src must point to at least length ints. A length of 0 or less throws before anything is
        /// allocated.
        /// </summary>
        public unsafe CostMapKeeper(GenerationRegionData region, int length, void* src, Allocator allocator)
        {
            if (length <= 0)
            {
                throw new NullReferenceException($"Cost map can't have 0 length! {length}!");
            }
            
            keeperData = (MapKeeperData*)UnsafeUtility.MallocTracked(
                UnsafeUtility.SizeOf<MapKeeperData>(), UnsafeUtility.AlignOf<MapKeeperData>(), allocator, 0);

            keeperData->RegionCostMap =
                (int*)UnsafeUtility.MallocTracked(
                    UnsafeUtility.SizeOf<int>() * length, UnsafeUtility.AlignOf<int>(), allocator, 0);
            
            
            // Copies length * 4 bytes; a 400-cell map copies 1600 bytes. After this, the keeper no
            // longer depends on src.
            UnsafeUtility.MemCpy(keeperData->RegionCostMap, src, UnsafeUtility.SizeOf<int>() * length);
            
            keeperData->Length = length;
            keeperData->Region = region;
            keeperData->Allocator = allocator;
        }

        #region INTERFACES

        [Attributes.ExcludeFromDocs]
        public unsafe void Dispose()
        {
            // The allocator is read first because it is stored inside the header that is freed
            // last.
            var allocator = keeperData->Allocator;
            
            UnsafeUtility.FreeTracked(keeperData->RegionCostMap, allocator);
            keeperData->RegionCostMap = null;
            
            UnsafeUtility.FreeTracked(keeperData, allocator);
            keeperData = null;
        }

        #endregion
    }
}
