/*
 * Collects unique GenerationRegionData values from parallel work into 128 hash sets, one per
 * caller-supplied thread index, so concurrent writers never share a set. A per-slot flag marks
 * each set that gained an entry, which lets clearing and merging skip untouched slots.
 * GetUniqueKeys merges the flagged sets into one array without duplicates. ClearParallel empties
 * the flagged sets and resets their flags, and Dispose frees every set and both arrays.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Utility;

namespace Systems
{
    
    public struct UniqueRegionsHolder
    {
        /// <summary>
        /// This attribute lets a parallel job write any slot, not only its own index, so
        /// correctness depends on each thread using a distinct threadIndex.
        /// </summary>
        [NativeDisableParallelForRestriction] private NativeArray<UnsafeParallelHashSet<GenerationRegionData>> _uniqueRegionsPerThreadHolder;
        [NativeDisableParallelForRestriction] private NativeArray<bool> _wasWritten;

        public bool IsCreated => _uniqueRegionsPerThreadHolder.IsCreated;

        public UniqueRegionsHolder(Allocator allocator)
        {
            // There are 128 fixed slots, so any threadIndex passed to TryAdd must be from 0 to
            // 127.
            _wasWritten = new NativeArray<bool>(128, allocator, NativeArrayOptions.ClearMemory);
            _uniqueRegionsPerThreadHolder = new NativeArray<UnsafeParallelHashSet<GenerationRegionData>>(128, allocator, NativeArrayOptions.ClearMemory);

            for (int i = 0; i < 128; i++)
            {
                // Each set starts with capacity 1 and grows as entries are added.
                _uniqueRegionsPerThreadHolder[i] = new UnsafeParallelHashSet<GenerationRegionData>(1, allocator);
                _wasWritten[i] = false;
            }
        }

        [BurstCompile]
        private struct ParallelClear : IJobFor
        {
            public NativeArray<UnsafeParallelHashSet<GenerationRegionData>> uniqueRegionsPerThreadHolder;
            public NativeArray<bool> wasWritten;

            public void Execute(int index)
            {
                if (!wasWritten[index])
                    return;
                
                wasWritten[index] = false;

                // The set is a struct copied out of the array, so it is written back after Clear.
                var set = uniqueRegionsPerThreadHolder[index];
                set.Clear();
                uniqueRegionsPerThreadHolder[index] = set;
            }
        }

        public JobHandle ClearParallel(JobHandle dependency)
        {
            // A batch size of 16 splits the 128 slots into 8 work batches.
            return new ParallelClear
            {
                uniqueRegionsPerThreadHolder = _uniqueRegionsPerThreadHolder,
                wasWritten = _wasWritten
            }.ScheduleParallel(_uniqueRegionsPerThreadHolder.Length, 16, dependency);
        }

        public bool TryAdd(GenerationRegionData data, int threadIndex)
        {
            var holder = _uniqueRegionsPerThreadHolder[threadIndex];
            var result = holder.Add(data);
            _uniqueRegionsPerThreadHolder[threadIndex] = holder;
            // A duplicate makes Add return false and leaves the flag as it is, so a flag is set
            // exactly when its set holds entries.
            if (result) _wasWritten[threadIndex] = true;
            return result;
        }

        
        public NativeArray<GenerationRegionData> GetUniqueKeys(Allocator allocator)
        {
            // This set removes duplicates across threads: if slots 0 and 3 both hold region A, A
            // appears once in the result.
            var results = new UnsafeParallelHashSet<GenerationRegionData>(1, Allocator.Temp);

            for (var i = 0; i < _uniqueRegionsPerThreadHolder.Length; i++)
            {
                if (!_wasWritten[i]) continue;
                
                var entry = _uniqueRegionsPerThreadHolder[i].GetEnumerator();

                while (entry.MoveNext())
                    results.Add(entry.Current);
                
                entry.Dispose();
            }
            
            // The returned array uses the caller's allocator, and the caller owns it.
            var final = results.ToNativeArray(allocator);
            return final;
        }


        [BurstCompile]
        private struct DisposeJob : IJob
        {
            public NativeArray<UnsafeParallelHashSet<GenerationRegionData>> uniqueRegionsPerThreadHolder;

            public void Execute()
            {
                for (int i = 0; i < uniqueRegionsPerThreadHolder.Length; i++)
                {
                    if (uniqueRegionsPerThreadHolder[i].IsCreated)
                    {
                        uniqueRegionsPerThreadHolder[i].Dispose();
                    }
                }
            }
        }

        public void Dispose()
        {
            // Run executes on the calling thread before returning, so the inner sets are freed
            // before the outer array is disposed.
            new DisposeJob { uniqueRegionsPerThreadHolder = _uniqueRegionsPerThreadHolder }.Run();
            _uniqueRegionsPerThreadHolder.Dispose();
            _wasWritten.Dispose();
        }
    }
}
