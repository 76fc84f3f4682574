/*
 * Damages spike traps that have enemies on their map cell. For each trap in a batch, the job finds
 * the full-map cell of its position and checks whether the enemies map holds any key for that
 * cell. If it does, the job queues a new entity carrying a -1 health change request aimed at the
 * trap, through the parallel command buffer. After the batch, it queues one health game-state
 * update if any request was made. ScheduleParallel builds the job from a system's handles and the
 * caller's map, enemies map and command buffer.
 */
using Components;
using Components.RawComponents;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Transforms;
using Utility.NativeContainers;

namespace Systems.FightSystems
{
    public partial class TrapsSystem
    {
        
        [BurstCompile(FloatPrecision.Standard, FloatMode.Default, CompileSynchronously = false)]
        internal partial struct SpikeTrapProcessJob : IJobEntityBatch
        {
            [ReadOnly] private EntityTypeHandle _entityHandleRO;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;
            
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
            
            /// <summary>
            /// Keyed by full-map cell index; only whether a key exists is read, never the entities
            /// stored under it.
            /// </summary>
            [ReadOnly] private NativeParallelMultiHashMap<int, Entity> _enemiesMap;
            
            [ReadOnly] private GlobalMap _globalMap;
            
            /// <summary>
            /// batchIndex serves as the sort key for every command of a batch, so playback order
            /// does not depend on thread timing.
            /// </summary>
            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;
            
            /// <summary>
            /// The returned handle must complete before the command buffer plays back, and the
            /// enemies map must stay alive until then, because the job writes into the one and
            /// reads the other.
            /// </summary>
            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, JobHandle dependency, EntityCommandBuffer.ParallelWriter changeBufferParallel, GlobalMap globalMap, NativeParallelMultiHashMap<int, Entity> enemiesMap)
            {
                var job = new SpikeTrapProcessJob
                {
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                    
                    _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    
                    _enemiesMap = enemiesMap,

                    _globalMap = globalMap,
                    
                    _changeBufferParallel = changeBufferParallel,
                };

                var jobHandle = job.ScheduleParallel(query,
                    dependency);
                return jobHandle;
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var entities = batchInChunk.GetNativeArray(_entityHandleRO);
                var translations = batchInChunk.GetNativeArray(_translationHandleRO);

                var anyDamaged = false;

                for (var i = 0; i < batchInChunk.Count; i++)
                {
                    // Only the trap's own cell is checked; neighbouring cells do not count.
                    var cellIndex = _globalMap.GetFullMapCellIndexByPos(translations[i].Value.xz);

                    // Three enemies in the cell still produce one -1 request for this trap in this
                    // update.
                    if (!_enemiesMap.ContainsKey(cellIndex))
                    {
                        continue;
                    }

                    anyDamaged = true;
                    
                    // Each damaged trap gets its own request entity rather than a component added
                    // to the trap.
                    var damageRequestEntity = _changeBufferParallel.CreateEntity(batchIndex);

                    // The spike trap itself loses 1 health each time an enemy stands on it, so it
                    // wears out with use.
                    _changeBufferParallel.AddComponent(batchIndex, damageRequestEntity,
                        HealthChangeRequest.ApplyWithoutSource(-1, entities[i]));
                }

                // Health state is refreshed only when at least one trap in the batch took damage.
                if (!anyDamaged)
                {
                    return;
                }

                // One health update per batch, however many traps in it took damage.
                _gameStateArchetypesStorage.UpdateGameState(batchIndex, _changeBufferParallel,
                    GameStateUpdateTaskType.Health);
            }
        }
        
    }
}
