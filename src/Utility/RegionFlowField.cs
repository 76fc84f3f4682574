/*
 * Keeps a per-cell float2 force field for one region in unmanaged memory. Each constructor
 * allocates a header and a float2 buffer with the given allocator. The slice and array
 * constructors copy 1 to 400 input values, while the length constructor leaves the buffer
 * unfilled. SetForce and GetForce, also reached through the indexer, check the index and whether
 * the field is allocated before touching memory. Dispose frees the buffer and then the header
 * using the stored allocator. Copies of the struct share one header pointer, so Dispose must be
 * called exactly once across them.
 */
using System;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;

namespace Utility
{
    /// <summary>
    /// Holds flow field for specific agent region
    /// </summary>
    public partial struct RegionFlowField : IDisposable
    {
        /// <summary>
        /// Unmanaged header holding the buffer pointer, element count and allocator used to free
        /// both blocks.
        /// </summary>
        private unsafe struct MapKeeperData
        {
            public unsafe float2* ForceField;
            public int Length;
            public Allocator Allocator;
        }
        
        [NativeDisableUnsafePtrRestriction] private unsafe MapKeeperData* _keeperData;

        /// <summary>
        /// True only while both the header and the buffer exist, that is, after construction and
        /// before Dispose.
        /// </summary>
        private unsafe bool FieldAllocated => _keeperData != null && _keeperData->ForceField != null;

        public unsafe int Length
        {
            get
            {
                // Throws instead of returning 0, so any index check that reads Length also fails
                // on an unallocated field.
                if (!FieldAllocated)
                {
                    throw new NullReferenceException(
                        $"Region field not allocated! Is not allowed to access it's values");
                }

                return _keeperData->Length;

            }
        }

        public float2 this[int idx]
        {
            get => GetForce(idx);
            set => SetForce(idx, value);
        }
        
        public unsafe void SetForce(int idx, float2 value)
        {
            // Length is evaluated first, so on an unallocated field the caller gets Length's
            // NullReferenceException before this method's own allocation check. A valid index runs
            // from 0 to Length - 1.
            if (idx < 0 || idx >= Length)
            {
                throw new IndexOutOfRangeException($"Index: {idx}, out of range: {Length}");
            }

            if (!FieldAllocated)
            {
                throw new IndexOutOfRangeException($"Region field already Disposed, or never was constructed!");
            }
            
            UnsafeUtility.WriteArrayElement(_keeperData->ForceField, idx, value);
        }
        
        public unsafe float2 GetForce(int idx)
        {
            // Same order of checks as SetForce.
            if (idx < 0 || idx >= Length)
            {
                throw new IndexOutOfRangeException($"Index: {idx}, out of range: {Length}");
            }
            
            if (!FieldAllocated)
            {
                throw new IndexOutOfRangeException($"Region field already Disposed, or never was constructed!");
            }
            
            return UnsafeUtility.ReadArrayElement<float2>(_keeperData->ForceField, idx);
        }

        public unsafe RegionFlowField(NativeSlice<float2> fieldArray, Allocator allocator)
        {
            // Accepts 1 to 400 elements inclusive: 400 passes and 401 throws.
            if (fieldArray.Length <= 0 || fieldArray.Length > 400)
            {
                throw new ArgumentException($"Field length {fieldArray.Length} should be greater than 0 and less than {400}");
            }
            
            _keeperData = (MapKeeperData*)UnsafeUtility.MallocTracked(
                UnsafeUtility.SizeOf<MapKeeperData>(), UnsafeUtility.AlignOf<MapKeeperData>(), allocator, 0);

            _keeperData->ForceField =
                (float2*)UnsafeUtility.MallocTracked(
                    UnsafeUtility.SizeOf<float2>() * fieldArray.Length, UnsafeUtility.AlignOf<float2>(), allocator, 0);

            _keeperData->Length = fieldArray.Length;
            _keeperData->Allocator = allocator;
            
            // Copies Length * 8 bytes; 400 cells copy 3200 bytes. The source can be disposed
            // afterwards.
            UnsafeUtility.MemCpy(_keeperData->ForceField, fieldArray.GetUnsafeReadOnlyPtr(), UnsafeUtility.SizeOf<float2>() * fieldArray.Length);
        }
        
        public unsafe RegionFlowField(NativeArray<float2> fieldArray, Allocator allocator)
        {
            if (fieldArray.Length <= 0 || fieldArray.Length > 400)
            {
                throw new ArgumentException($"Field length {fieldArray.Length} should be greater than 0 and less than {400}");
            }

            _keeperData = (MapKeeperData*)UnsafeUtility.MallocTracked(
                UnsafeUtility.SizeOf<MapKeeperData>(), UnsafeUtility.AlignOf<MapKeeperData>(), allocator, 0);

            _keeperData->ForceField =
                (float2*)UnsafeUtility.MallocTracked(
                    UnsafeUtility.SizeOf<float2>() * fieldArray.Length, UnsafeUtility.AlignOf<float2>(), allocator, 0);

            _keeperData->Length = fieldArray.Length;
            _keeperData->Allocator = allocator;
            
            UnsafeUtility.MemCpy(_keeperData->ForceField, fieldArray.GetUnsafeReadOnlyPtr(), UnsafeUtility.SizeOf<float2>() * fieldArray.Length);
        }
        
        public unsafe RegionFlowField(int length, Allocator allocator)
        {
            // Only 0 is rejected here. This constructor copies nothing and does not clear the
            // buffer, so cells must be written with SetForce before they are read.
            if (length == 0)
            {
                throw new NullReferenceException($"Flow field can't be 0 length!");
            }

            _keeperData = (MapKeeperData*)UnsafeUtility.MallocTracked(
                UnsafeUtility.SizeOf<MapKeeperData>(), UnsafeUtility.AlignOf<MapKeeperData>(), allocator, 0);

            _keeperData->ForceField =
                (float2*)UnsafeUtility.MallocTracked(
                    UnsafeUtility.SizeOf<float2>() * length, UnsafeUtility.AlignOf<float2>(), allocator, 0);

            _keeperData->Length = length;
            _keeperData->Allocator = allocator;
        }
        
        #region INTERFACES

        [Attributes.ExcludeFromDocs]
        public unsafe void Dispose()
        {
            // The allocator is read first because it lives in the header, which is freed last.
            var allocator = _keeperData->Allocator;
            
            UnsafeUtility.FreeTracked(_keeperData->ForceField, allocator);
            _keeperData->ForceField = null;
            
            UnsafeUtility.FreeTracked(_keeperData, allocator);
            _keeperData = null;
        }
        
        #endregion
    }
}
