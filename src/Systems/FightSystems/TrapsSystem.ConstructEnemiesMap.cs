/*
 * Fills a multi-hash map that groups each queried enemy entity under the index of the map cell it
 * stands in, so trap jobs can find who occupies a given cell. The scheduling method refreshes the
 * cached Translation handle and builds the job around the caller's parallel writer. It then runs
 * the job in parallel over the enemies query, after the clear-and-resize job that RebuildEnemyMap
 * places earlier in the same Dependency chain.
 */
using System.Runtime.CompilerServices;
using Components;
using Components.RawComponents;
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
        [NoAlias]
        internal partial struct Traps_construct_enemies_map_Job : IJobEntityBatch
        {
            [ReadOnly] public GlobalMap globalMap;
            /// <summary>
            /// Keys are GlobalMap cell indexes, and several entities in one cell share a key. The
            /// writer only adds, so the map must already be cleared and sized for one entry per
            /// queried entity.
            /// </summary>
            public NativeParallelMultiHashMap<int, Entity>.ParallelWriter enemiesMapParallel;
            
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Translation> __translationTypeHandle;
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal void OriginalLambdaBody(Entity e, [NoAlias] in Translation translation)
            {
                // Only x and z of the position pick the cell, so height has no effect; e.g. a unit
                // at (3, 5, 7) is filed under the cell containing (3, 7).
                enemiesMapParallel.Add(globalMap.GetFullMapCellIndexByPos(translation.Value.xz), e);
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                // Raw pointers to the chunk's entity and Translation arrays. The loop reads
                // element i of both, so the same index refers to the same entity in each.
                var dataPtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                var dataPtr1 = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Translation>(chunk, __translationTypeHandle);
                int count = chunk.Count;
                for (var entityIndex = 0; entityIndex != count; ++entityIndex)
                {
                    OriginalLambdaBody(InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(dataPtr, entityIndex), in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Translation>(dataPtr1, entityIndex));
                }
            }
        }

        

        private void Traps_construct_enemies_map_Execute(GlobalMap globalMap, NativeParallelMultiHashMap<int, Entity>.ParallelWriter enemiesMapParallel)
        {
            // The cached handle must be brought up to date each frame before the job stores it, or
            // its version and safety data would be stale.
            __Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);
            var job = new Traps_construct_enemies_map_Job
            {
                globalMap = globalMap,
                enemiesMapParallel = enemiesMapParallel,
                __eTypeHandle = GetEntityTypeHandle(),
                __translationTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle
            };
            // Chained onto Dependency so the fill waits for earlier jobs, including the
            // clear-and-resize job scheduled just before it.
            Dependency = job.ScheduleParallel(Traps_construct_enemies_map_Query, Dependency);
        }
    }
}
