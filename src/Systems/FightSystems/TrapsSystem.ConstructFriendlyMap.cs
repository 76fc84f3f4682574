/*
 * Fills a multi-hash map that groups friendly units and citizens under the index of the map cell
 * they stand in; only mine traps read this map. Scheduling refreshes the cached read-only
 * Translation handle, wraps the caller's parallel writer in a job and runs it in parallel over the
 * friendly query. It relies on the preceding clear-and-resize job, on the same Dependency chain,
 * to have emptied the map and sized it for every entity added here.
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
        internal partial struct Traps_construct_friendly_map_Job : IJobEntityBatch
        {
            [ReadOnly] public GlobalMap globalMap;
            /// <summary>
            /// Add-only writer, so capacity must already cover one entry per friendly entity;
            /// entities in the same cell become several values under one key.
            /// </summary>
            public NativeParallelMultiHashMap<int, Entity>.ParallelWriter friendlyMapParallel;
            
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Translation> __translationTypeHandle;
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal void OriginalLambdaBody(Entity e, [NoAlias] in Translation translation)
            {
                // The cell comes from the x/z position only, so a citizen at (4, 2, 9) is filed
                // under the cell containing (4, 9).
                friendlyMapParallel.Add(globalMap.GetFullMapCellIndexByPos(translation.Value.xz), e);
            }
            
            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                // Both pointer arrays are indexed with the same loop index, which keeps each
                // entity paired with its own Translation.
                var dataPtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                var dataPtr1 = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Translation>(chunk, __translationTypeHandle);
                int count = chunk.Count;
                for (var entityIndex = 0; entityIndex != count; ++entityIndex)
                {
                    OriginalLambdaBody(
                        InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(dataPtr, entityIndex), 
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Translation>(dataPtr1, entityIndex));
                }
            }
        }

        

        private void Traps_construct_friendly_map_Execute(GlobalMap globalMap, NativeParallelMultiHashMap<int, Entity>.ParallelWriter friendlyMapParallel)
        {
            // The handle is cached once at creation and must be updated each frame before use, or
            // the job would carry stale type data.
            __Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);
            var job = new Traps_construct_friendly_map_Job
            {
                globalMap = globalMap,
                friendlyMapParallel = friendlyMapParallel,
                __eTypeHandle = GetEntityTypeHandle(),
                __translationTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle
            };
            // Scheduled on Dependency after the friendly map has been cleared and resized, so no
            // entry from the last frame survives.
            Dependency = job.ScheduleParallel(Traps_construct_friendly_map_Query, Dependency);
        }
    }
}
