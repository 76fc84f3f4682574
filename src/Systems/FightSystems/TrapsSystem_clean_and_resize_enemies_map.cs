/*
 * Empties the enemy cell map and grows its capacity to the current enemy count in one
 * single-threaded job. It is scheduled on Dependency before the parallel fill job, which cannot
 * grow the map itself.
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
        partial struct Traps_clean_and_resize_enemies_map_Job : IJob
        {
            public int enemiesCount;
            public NativeParallelMultiHashMap<int, Entity> enemiesMap;
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal void OriginalLambdaBody()
            {
                // Clear keeps the allocated capacity, so the map only grows and never shrinks;
                // e.g. capacity 64 with 40 enemies just clears, while 100 enemies raise it to 100.
                enemiesMap.Clear();

                if (enemiesMap.Capacity >= enemiesCount)
                {
                    return;
                }
                
                enemiesMap.Capacity = enemiesCount;
            }
            
            public void Execute()
            {
                OriginalLambdaBody();
            }
        }

        private void Traps_clean_and_resize_enemies_map_Execute(int enemiesCount, NativeParallelMultiHashMap<int, Entity> enemiesMap)
        {
            var job = new Traps_clean_and_resize_enemies_map_Job
            {
                enemiesCount = enemiesCount,
                enemiesMap = enemiesMap
            };
            // Chained on Dependency so it runs after earlier jobs on the map and before the fill
            // job.
            Dependency = job.Schedule(Dependency);
        }
    }
}
