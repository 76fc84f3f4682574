/*
 * Removes SquadMarker from every entity that still carries one while marked Dead, DelayedDestroy
 * or BuildingDestroyRequest. The removals are queued on the parallel change buffer, and the job
 * sets the shared _hasChanges flag.
 */
using Components.RawComponents;
using Unity.Entities;
using Unity.Burst;
using Unity.Collections;
using Utility.EnumsStorage;
using Utility;
namespace Systems
{
    public partial class SquadsSystem
    {
        [BurstCompile]
        internal struct SquadCleanupJob : IJobEntityBatch
        {
            [ReadOnly]
            private EntityTypeHandle _entityTypeHandle;
            
            [NativeDisableParallelForRestriction]
            [WriteOnly]
            private NativeReference<bool> _hasChanges;
            
            [WriteOnly]
            private EntityCommandBuffer.ParallelWriter _ecb;
            
            
            /// <summary>
            /// Skips scheduling when no such entity exists, so this job raises _hasChanges only
            /// when there is something to clean.
            /// </summary>
            public static void ScheduleParallel(SystemJobContext<SquadsSystem> context)
            {
                var query = context.System._cleanupQuery;
                if (query.IsEmpty)
                {
                    return;
                }
                
                var job = new SquadCleanupJob
                {
                    _entityTypeHandle = context.System.GetEntityTypeHandle(),
                    
                    _hasChanges = context.System._hasChanges,
                    
                    _ecb = context.ChangeEcbParallel
                };
                
                context.System.Dependency = job.ScheduleParallel(query, context.System.Dependency);
            }
            
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var entities = batchInChunk.GetNativeArray(_entityTypeHandle);

                // batchIndex is the sort key for the parallel writer, which keeps playback order
                // deterministic across threads.
                for (int i = 0; i < entities.Length; i++)
                {
                    _ecb.RemoveComponent<SquadMarker>(batchIndex, entities[i]);
                }
                // Set once per batch, outside the loop, since every entity in the batch is
                // changed.
                _hasChanges.Value = true;
            }
        }
    }
}
