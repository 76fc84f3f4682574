/*
 * Keeps a set of keys per job worker thread slot, so parallel writers can each add keys to their
 * own slot chosen by thread index. Add and Contains touch only the slot for the given index, and a
 * written flag lets the merge, clear and lookup code skip slots that are still empty. BuildUnique
 * unions the written slots into a caller-owned NativeParallelHashSet, ClearParallel schedules a
 * job that empties the written slots, and Dispose frees each inner set and then both arrays.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;

namespace Utility.NativeContainers
{
    public struct UniquePerThreadHashSet<TKey> where TKey : unmanaged, IEquatable<TKey>, InterfacesStorage.IMappable
    {
        [NativeDisableParallelForRestriction]
        private NativeArray<UnsafeParallelHashSet<TKey>> _uniquePerThreadHolder;
        [NativeDisableParallelForRestriction]
        private NativeArray<bool> _wasWritten;
        
        public bool IsCreated => _uniquePerThreadHolder.IsCreated;
        
        public UniquePerThreadHashSet(Allocator allocator)
        {
            // Both arrays are sized to the maximum job thread count, so any thread index a job
            // receives has its own slot.
            _wasWritten = new NativeArray<bool>(JobsUtility.MaxJobThreadCount, allocator, NativeArrayOptions.ClearMemory);
            _uniquePerThreadHolder = new NativeArray<UnsafeParallelHashSet<TKey>>(JobsUtility.MaxJobThreadCount, allocator, NativeArrayOptions.ClearMemory);

            for (int i = 0; i < JobsUtility.MaxJobThreadCount; i++)
            {
                // Each inner set starts with a capacity of 1 and grows as keys are added.
                _uniquePerThreadHolder[i] = new UnsafeParallelHashSet<TKey>(1, allocator);
                _wasWritten[i] = false;
            }
        }

        public void BuildUnique(NativeParallelHashSet<TKey> map)
        {
            BuildUnique(map, _uniquePerThreadHolder, _wasWritten);
        }
        
        private static void BuildUnique(NativeParallelHashSet<TKey> map, NativeArray<UnsafeParallelHashSet<TKey>> uniquePerThreadHolder, NativeArray<bool> wasWritten)
        {
            // Adding each slot's keys into a set collapses duplicates, so a key added under three
            // thread indexes ends up as one entry.
            for (int i = 0; i < uniquePerThreadHolder.Length; i++)
            {
                if (!wasWritten[i])
                {
                    continue;
                }

                // The Temp array gives an indexable copy of the slot's keys and is disposed once
                // the slot has been merged.
                NativeArray<TKey> array = uniquePerThreadHolder[i].ToNativeArray(Allocator.Temp);
                
                for (int j = 0; j < array.Length; j++)
                {
                    map.Add(array[j]);
                }
                
                
                array.Dispose();
            }
        }

        public JobHandle ClearParallel(JobHandle dependency)
        {
            // Runs one iteration per slot in batches of 16; the returned handle must complete
            // before the slots are written or merged again.
            return new ParallelClear
            {
                uniquePerThreadHolder = _uniquePerThreadHolder,
                wasWritten = _wasWritten,
            }.ScheduleParallel(_uniquePerThreadHolder.Length, 16, dependency);
        }

        [BurstCompile]
        private struct ParallelClear : IJobFor
        {
            public NativeArray<UnsafeParallelHashSet<TKey>> uniquePerThreadHolder;
            public NativeArray<bool> wasWritten;
            
            public void Execute(int index)
            {
                if (!wasWritten[index])
                {
                    return;
                }
                
                wasWritten[index] = false;
                // The inner set is a struct, so it is cleared through a local copy that is then
                // written back into the slot.
                var subList = uniquePerThreadHolder[index];
                subList.Clear();
                uniquePerThreadHolder[index] = subList;
            }
        }

        public bool Add(TKey key, int threadIndex)
        {
            UnsafeParallelHashSet<TKey> subList = _uniquePerThreadHolder[threadIndex];
            // The written flag is set only when the key is new to this slot; a repeated key
            // returns false.
            bool isAdded = subList.Add(key);
            _uniquePerThreadHolder[threadIndex] = subList;
            
            if (isAdded)
            {
                _wasWritten[threadIndex] = true;
            }

            return isAdded;
        }
        
        public bool Contains(TKey key, int threadIndex)
        {
            // A key added under a different thread index is not seen, and an unwritten slot
            // returns false without a lookup.
            return _wasWritten[threadIndex] && _uniquePerThreadHolder[threadIndex].Contains(key);
        }

        public void Dispose()
        {
            // The job runs immediately on this thread, freeing each inner set before the array
            // that holds them is disposed.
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
            public NativeArray<UnsafeParallelHashSet<TKey>> uniquePerThreadHolder;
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
