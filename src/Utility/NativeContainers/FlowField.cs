/*
 * Stores per-key RegionFlowField values in a hash map that owns them and gives lookups of per-cell
 * float2 forces. RemoveField and PurgeFieldsForRegion dispose a stored field before dropping its
 * entry, and Dispose frees every remaining field with a parallel Burst job. That job must complete
 * before the key array and the map are freed. ParallelWriter lets jobs add fields concurrently
 * through the map's own parallel writer.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace Utility.NativeContainers
{
    [NativeContainer]
    public struct FlowField : IDisposable
    {
        /// <summary>
        /// Kept only so that Dispose can check that the container was built with a valid allocator.
        /// </summary>
        private Allocator m_AllocatorLabel;
        private UnsafeParallelHashMap<FlowFieldKey, RegionFlowField> _field;

        public bool IsCreated => _field.IsCreated;
        public int Count => _field.Count();
        public int Capacity => _field.Capacity;

        public FlowField(int length, Allocator allocator)
        {
            _field = new UnsafeParallelHashMap<FlowFieldKey, RegionFlowField>(length, allocator);
            m_AllocatorLabel = allocator;
        }

        public RegionFlowField GetFlowFieldUnsafe(FlowFieldKey key)
        {
            // The read methods throw if the map was never created, rather than returning an empty
            // result.
            if (!_field.IsCreated)
            {
                throw new ArgumentNullException("Flow field map not properly initialized");
            }
            if (!_field.ContainsKey(key))
            {
                throw new ArgumentNullException($"There is no flow field map for {key}");
            }
            return _field[key];
        }
        public bool HasFlowField(FlowFieldKey key)
        {
            if (!_field.IsCreated)
            {
                throw new ArgumentNullException("Flow field map not properly initialized");
            }
            return _field.ContainsKey(key);
        }

        /// <summary>
        /// Returns true only when a force was found and at least one of its components is nonzero;
        /// for example, a force of (0, -0.5) gives abs (0, 0.5), so the result is true. A negative
        /// index, a missing key or an index at or past the field's Length leaves force at zero and
        /// returns false.
        /// </summary>
        public bool GetForce(FlowFieldKey key, int regionCellIndex, out float2 force)
        {
            if (!_field.IsCreated)
            {
                throw new ArgumentNullException("Flow field map not properly initialized");
            }
            force = float2.zero;
            if (regionCellIndex >= 0 && HasFlowField(key))
            {
                if (regionCellIndex < _field[key].Length)
                {
                   force = _field[key][regionCellIndex]; 
                }
            }
            return any(abs(force) > 0);
        }
        
        /// <summary>
        /// Every key whose regionId appears in regionIds loses both its entry and the stored field.
        /// It works from a Temp copy of the keys, so removing entries during the loop does not
        /// disturb the iteration.
        /// </summary>
        public void PurgeFieldsForRegion(NativeParallelHashMap<int, Empty> regionIds)
        {
            var keys = _field.GetKeyArray(Allocator.Temp);
            for (var i = 0; i < keys.Length; i++)
            {
                if (!regionIds.ContainsKey(keys[i].regionId)) continue;
                _field[keys[i]].Dispose();
                _field.Remove(keys[i]);
            }
        }
        
        public void RemoveField(FlowFieldKey key)
        {
            if (!_field.IsCreated)
            {
                throw new ArgumentNullException("Flow field map not properly initialized");
            }

            _field[key].Dispose();
            _field.Remove(key);
        }
        
        /// <summary>
        /// If the key is already present, TryAdd returns false and does not store the field, so the
        /// caller still owns it and must dispose it.
        /// </summary>
        public bool TryAddField(FlowFieldKey key, RegionFlowField field)
        {
            return _field.TryAdd(key, field);
        }

        public void Dispose()
        {
            if (!UnsafeUtility.IsValidAllocator(m_AllocatorLabel))
                throw new InvalidOperationException(
                    "The Flow Field can not be Disposed because it was not allocated with a valid allocator.");
            // TempJob is used because the key array is handed to a scheduled job, and it is freed
            // only after that job completes.
            var keys = _field.GetKeyArray(Allocator.TempJob);
            var dispose = new ClearFieldsMap
            {
                keys = keys, 
                regionFields = _field
            };
            var arrayLength = keys.Length;
            var innerloopBatchCount = 64;
            var clear = new JobHandle();
            // Each index disposes a different key's field, and 64 indices run per batch. Complete
            // must run before the disposals below, because the job reads both keys and the map.
            clear = dispose.ScheduleParallel(arrayLength, innerloopBatchCount, clear);
            clear.Complete();
            
            keys.Dispose();
            _field.Dispose();
        }
        
        public ParallelWriter AsParallelWriter()
        {
            ParallelWriter parallelWriter;
            parallelWriter.Field = _field.AsParallelWriter();
            return parallelWriter;
        }
        
        [NativeContainerIsAtomicWriteOnly]
        public struct ParallelWriter
        {
            internal UnsafeParallelHashMap<FlowFieldKey, RegionFlowField>.ParallelWriter Field;
            
            public bool TryAddField(FlowFieldKey key, RegionFlowField field)
            {
                return Field.TryAdd(key, field);
            }
        }

        /// <summary>
        /// Disposes the field stored under keys[index], so one run over all keys frees every field
        /// while leaving the map entries in place for the final map Dispose.
        /// </summary>
        [BurstCompile]
        private struct ClearFieldsMap : IJobFor
        {
            public NativeArray<FlowFieldKey> keys;
            
            public UnsafeParallelHashMap<FlowFieldKey, RegionFlowField> regionFields;
            
            public void Execute(int index)
            {
                regionFields[keys[index]].Dispose();
            }
        }
    }
}
