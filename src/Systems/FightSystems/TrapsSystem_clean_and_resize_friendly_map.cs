/*
 * Empties the friendly cell map and makes sure it can hold the current friendly count, as one job
 * on the Dependency chain. The parallel fill job that follows relies on this, since its writer can
 * only add entries.
 */
using System.Runtime.CompilerServices;
using Components;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;

namespace Systems.FightSystems
{
    public partial class TrapsSystem
    {

        [BurstCompile(FloatPrecision.Standard, FloatMode.Default, CompileSynchronously = false)]
        [NoAlias]
        partial struct Traps_clean_and_resize_friendly_map_Job : IJob
        {
            public int friendlyCount;
            public NativeParallelMultiHashMap<int, Entity> friendlyMap;
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal void OriginalLambdaBody()
            {
                // Capacity survives the clear, so the map grows to the largest count seen and
                // stays there; e.g. capacity 50 with 80 friendlies becomes 80.
                friendlyMap.Clear();

                if (friendlyMap.Capacity >= friendlyCount)
                {
                    return;
                }
                
                friendlyMap.Capacity = friendlyCount;
            }
            
            public void Execute()
            {
                OriginalLambdaBody();
            }
        }

        private void Traps_clean_and_resize_friendly_map_Execute(int friendlyCount, NativeParallelMultiHashMap<int, Entity> friendlyMap)
        {
            var job = new Traps_clean_and_resize_friendly_map_Job
            {
                friendlyCount = friendlyCount,
                friendlyMap = friendlyMap
            };
            // Scheduled on Dependency, so it waits for earlier jobs on the map and the fill job
            // waits for it.
            Dependency = job.Schedule(Dependency);
        }
    }
}
