/*
 * Collects key/value pairs from parallel jobs by giving each possible job worker thread its own
 * inner hash map, so every writer works in a separate slot chosen by the thread index it passes.
 * TryAdd and Contains touch only the slot for the given thread index. A per-slot written flag
 * marks slots that received a new key since the last clear, and the merge, clear and lookup code
 * skip slots without it. BuildUnique or BuildUniqueWithKeyMap copies the written slots into one
 * caller-owned NativeParallelHashMap, ClearParallel schedules a job that empties the written slots
 * for reuse, and Dispose frees every inner map before the arrays that hold them.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;

namespace Utility.NativeContainers
{
    public struct UniquePerThreadHashMap<TKey, TValue> where TKey : unmanaged, IEquatable<TKey>, InterfacesStorage.IMappable where TValue : unmanaged
    {
        /// <summary>
        /// The restriction is lifted so a parallel job can index any slot, not only its own loop
        /// index; each writer is expected to use its own thread index so no two threads share a
        /// slot.
        /// </summary>
        [NativeDisableParallelForRestriction]
        private NativeArray<UnsafeParallelHashMap<TKey, TValue>> _uniquePerThreadHolder;
        [NativeDisableParallelForRestriction]
        private NativeArray<bool> _wasWritten;

        public bool IsCreated => _uniquePerThreadHolder.IsCreated;
        
        public UniquePerThreadHashMap(Allocator allocator)
        {
            // One slot per possible job worker thread, so any thread index a job can receive falls
            // inside both arrays.
            _wasWritten = new NativeArray<bool>(JobsUtility.MaxJobThreadCount, allocator, NativeArrayOptions.ClearMemory);
            _uniquePerThreadHolder = new NativeArray<UnsafeParallelHashMap<TKey, TValue>>(JobsUtility.MaxJobThreadCount, allocator, NativeArrayOptions.ClearMemory);

            for (int i = 0; i < JobsUtility.MaxJobThreadCount; i++)
            {
                // Each inner map starts with a capacity of 1 and grows as keys are added; it uses
                // the same allocator as the arrays and is freed by Dispose.
                _uniquePerThreadHolder[i] = new UnsafeParallelHashMap<TKey, TValue>(1, allocator);
                _wasWritten[i] = false;
            }
        }

        public void BuildUnique(NativeParallelHashMap<TKey, TValue> map)
        {
            BuildUnique(map, _uniquePerThreadHolder, _wasWritten);
        }

        [BurstCompile]
        private struct BuildUniqueJob : IJob
        {
            public NativeParallelHashMap<TKey, TValue> uniqueMap;
            [ReadOnly]
            public NativeArray<UnsafeParallelHashMap<TKey, TValue>> uniquePerThreadHolder;
            [ReadOnly]
            public NativeArray<bool> wasWritten;

            public void Execute()
            {
                BuildUnique(uniqueMap, uniquePerThreadHolder, wasWritten);
            }
        }
        
        private static void BuildUnique(NativeParallelHashMap<TKey, TValue> map, NativeArray<UnsafeParallelHashMap<TKey, TValue>> uniquePerThreadHolder, NativeArray<bool> wasWritten)
        {
            // Slots are merged in index order and TryAdd keeps the first value it sees, so if slot
            // 0 holds A→1 and slot 3 holds A→2, the map ends up with A→1; a key already in the map
            // before the call keeps its existing value.
            for (int i = 0; i < uniquePerThreadHolder.Length; i++)
            {
                if (!wasWritten[i])
                {
                    continue;
                }

                // The Temp key/value copy lets the loop index keys and values side by side, and it
                // is disposed before moving on to the next slot.
                NativeKeyValueArrays<TKey, TValue> arrays = uniquePerThreadHolder[i].GetKeyValueArrays(Allocator.Temp);

                for (int j = 0; j < arrays.Keys.Length; j++)
                {
                    map.TryAdd(arrays.Keys[j], arrays.Values[j]);
                }

                arrays.Dispose();
            }
        }


        /// <summary>
        /// The default keyMapReversed is an uncreated map, and the merge skips writing to it.
        /// </summary>
        public void BuildUniqueWithKeyMap(NativeParallelHashMap<TKey, TValue> map, NativeParallelMultiHashMap<int, int> keyMap, NativeParallelMultiHashMap<int, int> keyMapReversed = default)
        {
            BuildUniqueWithKeyMap(map, keyMap, keyMapReversed, _uniquePerThreadHolder, _wasWritten);
        }


        private static void BuildUniqueWithKeyMap(NativeParallelHashMap<TKey, TValue> map, NativeParallelMultiHashMap<int, int> keyMap, NativeParallelMultiHashMap<int, int> keyMapReversed, NativeArray<UnsafeParallelHashMap<TKey, TValue>> uniquePerThreadHolder, NativeArray<bool> wasWritten)
        {
            for (int i = 0; i < uniquePerThreadHolder.Length; i++)
            {
                if (!wasWritten[i])
                {
                    continue;
                }

                NativeKeyValueArrays<TKey, TValue> arrays = uniquePerThreadHolder[i].GetKeyValueArrays(Allocator.Temp);

                for (int j = 0; j < arrays.Keys.Length; j++)
                {
                    // Only keys that are new to the map add mapping pairs, so a key found in
                    // several slots, or already present in the map, is recorded at most once.
                    if (!map.TryAdd(arrays.Keys[j], arrays.Values[j]))
                    {
                        continue;
                    }
                    
                    // A multi hash map is used, so one mapping ID can collect several second IDs
                    // from different keys.
                    keyMap.Add(arrays.Keys[j].GetMappingID(), arrays.Keys[j].GetMappingSecondID());
                    
                    if (keyMapReversed.IsCreated)
                    {
                        keyMapReversed.Add(arrays.Keys[j].GetMappingSecondID(), arrays.Keys[j].GetMappingID());
                    }
                }
                
                arrays.Dispose();
            }
        }

        public JobHandle ClearParallel(JobHandle dependency)
        {
            // Schedules one job iteration for each slot, in batches of 16, after the given
            // dependency; the caller must chain or complete the returned handle before using the
            // slots again.
            return new ParallelClear
            {
                uniquePerThreadHolder = _uniquePerThreadHolder,
                wasWritten = _wasWritten,
            }.ScheduleParallel(_uniquePerThreadHolder.Length, 16, dependency);
        }

        [BurstCompile]
        private struct ParallelClear : IJobFor
        {
            public NativeArray<UnsafeParallelHashMap<TKey, TValue>> uniquePerThreadHolder;
            public NativeArray<bool> wasWritten;
            
            public void Execute(int index)
            {
                // A slot that was never written since the last clear is already empty, so it is
                // skipped.
                if (!wasWritten[index])
                {
                    return;
                }
                
                wasWritten[index] = false;
                // The inner map is a struct, so Clear runs on a local copy that is then stored
                // back into the slot.
                var subList = uniquePerThreadHolder[index];
                subList.Clear();
                uniquePerThreadHolder[index] = subList;
            }
        }

        public bool TryAdd(TKey key, TValue data, int threadIndex)
        {
            // Copies the slot's struct, adds the key and writes the copy back; the written flag is
            // set only when the key is new, so a duplicate in the same slot returns false and
            // leaves the flag unchanged.
            UnsafeParallelHashMap<TKey, TValue> subList = _uniquePerThreadHolder[threadIndex];
            bool isAdded = subList.TryAdd(key, data);
            _uniquePerThreadHolder[threadIndex] = subList;
            
            if (isAdded)
            {
                _wasWritten[threadIndex] = true;
            }

            return isAdded;
        }
        
        public bool Contains(TKey key, int threadIndex)
        {
            // Looks only in the caller's own slot, so a key added under another thread index
            // reports false; a slot not written since the last clear answers false without a
            // lookup.
            return _wasWritten[threadIndex] && _uniquePerThreadHolder[threadIndex].ContainsKey(key);
        }

        public void Dispose()
        {
            // Run executes the job at once on the calling thread, so every inner map is freed
            // before the array that holds them is disposed.
            new DisposeJob()
            {
                uniquePerThreadHolder = _uniquePerThreadHolder,
            }.Run();
            
            _uniquePerThreadHolder.Dispose();
            _wasWritten.Dispose();
        }

        [BurstCompile]
        private struct DisposeJob : IJob
        {
            public NativeArray<UnsafeParallelHashMap<TKey, TValue>> uniquePerThreadHolder;
            public void Execute()
            {
                for (int i = 0; i < uniquePerThreadHolder.Length; i++)
                {
                    if (uniquePerThreadHolder[i].IsCreated)
                    {
                        uniquePerThreadHolder[i].Dispose();
                    }
                }
            }
        }
    }
}
