/*
 * Assigns one squad flag to the selected entities and strips it from unselected entities that
 * carry it. Instead of writing chunks directly, it queues the component edits on a parallel
 * command buffer. ScheduleParallel builds the job from the owning system's _createSquadQuery, its
 * type handles and its shared state, then chains the job onto the system Dependency. Execute walks
 * each batch. Every entity whose marker actually changes sets the shared _hasChanges flag, which
 * later jobs in the same update read.
 */
using System.Collections.Generic;
using System.Linq;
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
        internal struct CreateSquadJob : IJobEntityBatch
        {
            /// <summary>
            /// The single flag being assigned, as passed in by ScheduleParallel from the command
            /// parameter.
            /// </summary>
            [ReadOnly]
            private Utility.EnumsStorage.SquadMarkerType _squadMarkerType;
            [ReadOnly]
            private FlagUtility<Utility.EnumsStorage.SquadMarkerType, SquadMarkerConverter> _squadMarkerUtility;
            
            [ReadOnly]
            private EntityTypeHandle _entityTypeHandle;
            [ReadOnly]
            private ComponentTypeHandle<Components.RawComponents.Selected> _selectedTypeHandle;
            [ReadOnly]
            private ComponentTypeHandle<Components.RawComponents.SquadMarker> _squadMarkerTypeHandle;
            
            /// <summary>
            /// Shared across all batches. Parallel writes are allowed because every writer only
            /// stores true, so racing writes never disagree.
            /// </summary>
            [NativeDisableParallelForRestriction]
            private NativeReference<bool> _hasChanges;
            [WriteOnly]
            private EntityCommandBuffer.ParallelWriter _ecb;
            
            
            /// <summary>
            /// Returns without scheduling when the query matches nothing, leaving Dependency
            /// untouched. Type handles are taken read-only because all edits go through _ecb.
            /// </summary>
            public static void ScheduleParallel(SystemJobContext<SquadsSystem> context, Utility.EnumsStorage.SquadMarkerType squadMarket)
            {
                var query = context.System._createSquadQuery;
                if (query.IsEmpty)
                {
                    return;
                }
                
                var job = new CreateSquadJob
                {
                    _squadMarkerType = squadMarket,
                    _squadMarkerUtility = context.System._squadMarkerUtility,
                    
                    _entityTypeHandle = context.System.GetEntityTypeHandle(),
                    _selectedTypeHandle = context.System.GetComponentTypeHandle<Components.RawComponents.Selected>(true),
                    _squadMarkerTypeHandle = context.System.GetComponentTypeHandle<Components.RawComponents.SquadMarker>(true),
                    
                    _hasChanges = context.System._hasChanges,
                    _ecb = context.ChangeEcbParallel
                };
                
                context.System.Dependency = job.ScheduleParallel(query, context.System.Dependency);
            }
            
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                
                var entities = batchInChunk.GetNativeArray(_entityTypeHandle);

                var squadMarkers = batchInChunk.GetNativeArray(_squadMarkerTypeHandle);
                // A chunk has SquadMarker either for all its entities or for none, so the array
                // length tells whether this batch already carries markers.
                bool chunkWillHaveMarker = squadMarkers.Length > 0;
                
                bool hasSelected = batchInChunk.Has(_selectedTypeHandle);

                if (!chunkWillHaveMarker && !hasSelected) return;



                for (int i = 0; i < entities.Length; i++)
                {
                    // The query requires Selected or SquadMarker, so the unselected branch below
                    // can always index squadMarkers.
                    if (hasSelected)
                    {
                        if (chunkWillHaveMarker)
                        {
                            var squadMarker = squadMarkers[i];
                            // The entity is already in this squad, so there is no edit and no
                            // change flag.
                            if (_squadMarkerUtility.HasAnyFlag(squadMarker.markerType, _squadMarkerType)) continue;

                            _squadMarkerUtility.Add(ref squadMarker.markerType, _squadMarkerType);
                            _ecb.SetComponent(batchIndex, entities[i], squadMarker);
                        }
                        else
                        {
                            // The new marker holds only this flag.
                            _ecb.AddComponent(batchIndex, entities[i], new SquadMarker(_squadMarkerType));
                        }
                        _hasChanges.Value = true;
                    }
                    else
                    {
                        // For an unselected entity, the flag is removed. Creating squad A again
                        // with a different selection therefore leaves A on exactly the new
                        // selection.
                        var squadMarker = squadMarkers[i];
                        if (!_squadMarkerUtility.HasAnyFlag(squadMarker.markerType, _squadMarkerType)) continue;
                        
                        _squadMarkerUtility.Remove(ref squadMarker.markerType, _squadMarkerType);
                        
                        // When the removed flag was the last one, the whole component is dropped,
                        // so no entity keeps an empty SquadMarker.
                        if (!_squadMarkerUtility.Any(squadMarker.markerType))
                        {
                            _ecb.RemoveComponent<SquadMarker>(batchIndex, entities[i]);
                        }
                        else
                        {
                            _ecb.SetComponent(batchIndex, entities[i], squadMarker);
                        }
                        _hasChanges.Value = true;
                    }
                }
            }
        }
    }
}
