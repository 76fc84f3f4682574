/*
 * Turns selection commands into Selected, PreSelected and SelectionAudioTask components and into
 * SelectableState values written to each selectable's selection entity. Each update first grows
 * the native scratch containers, removes selection from entities that became unselectable and,
 * outside border dragging, discards any pre-selection. It then serves an ObjectSelectCommand, if
 * any, plus at most one command from an else-if chain: border pre-select and apply, on-screen type
 * selection, squads, all units, building cycling, and deselection by id. Ray-based paths fill a
 * shared entity stack from tile-walking jobs, then mark or select its contents. Jobs record into
 * the SystemJobContext's buffers, and a final job queues a selection game-state update.
 */
using System;
using Attributes;
using Components;
using Components.Commands;
using Components.Commands.SelectionCommands;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Structs;
using Components.SystemStateComponents;
using Systems.ComponentSystemGroups;
using Systems.GameStateSystems;
using Utility;
using Utility.Jobs;
using Utility.NativeContainers;
using Utility.NativeContainers.UniformContainers;
using Utility.Uniform;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Plane = UnityEngine.Plane;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems
{
    /// <summary>
    /// Runs in the physics group and derives from SystemBaseSimulation, so its work happens in
    /// OnCreateSimulation and OnUpdateSimulation. Every job it schedules is chained through
    /// Dependency, which orders the jobs of one update one after another.
    /// </summary>
    [UpdateInGroup(typeof(PhysicsSystemsGroup))]
    public sealed class ObjectSelectionSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Passing a negative frame selection type switches off the FrameSelectType filter in
        /// SelectionUtility, TryPush and SelectionJob.
        /// </summary>
        private const int NoFrameSelectionType = -1;
        /// <summary>
        /// Passed as the command parameter for selections that come from other systems; since it is
        /// not positive, SingleSelection takes its replace-the-selection path.
        /// </summary>
        private const int NO_POSITIVE_PARAMETER = 0;
        /// <summary>
        /// CompareExchangeMark is called with these two values: a slot is claimed by moving it from
        /// 0 to 1, and a non-zero result is treated as already claimed, so each cache index is
        /// handled at most once per ray pass.
        /// </summary>
        private const int ENTITY_CAN_BE_PROCESSED = 0;
        private const int ENTITY_PROCESS_SPINLOCK = 1;

        /// <summary>
        /// Keys into _buildingQueryMap, compared against the parameter of SelectNextBuildingCommand
        /// and SelectTotalBuildingCommand; a parameter with no entry is logged as an error and
        /// ignored.
        /// </summary>
        private const int SELECT_GUARDIAN = 1;
        private const int SELECT_WARRIOR = 2;
        private const int SELECT_BUILDER = 3;
        private const int SELECT_GRAVEDIGGER = 4;
        private const int SELECT_FORESTER = 5;
        private const int SELECT_LUMBERJACK = 6;
        private const int SELECT_MINER = 7;
        private const int SELECT_FARM = 8;

        /// <summary>
        /// Per-update bundle handed to every job's static scheduling method: the owning system, the
        /// command buffers jobs record into, and a flag saying whether any selection change was
        /// scheduled.
        /// </summary>
        internal class SystemJobContext
        {
            public ObjectSelectionSystem System { get; }
            public EntityCommandBuffer ChangeEcb { get; private set; }
            public EntityCommandBuffer DestroyEcb { get; private set; }
            public EntityCommandBuffer.ParallelWriter ChangeEcbParallel { get; private set; }
            /// <summary>
            /// Set by the scheduling methods that change selection; OnUpdateSimulation queues the
            /// game-state update only when it is true. The discard and prepare passes of
            /// PreSelectionResolveJob leave it unchanged.
            /// </summary>
            public bool HasChanges;

            /// <summary>
            /// Takes the system's current change and destroy buffers; the parallel writer is
            /// created once here and must be recreated whenever ChangeEcb is replaced.
            /// </summary>
            public SystemJobContext(ObjectSelectionSystem system)
            {
                HasChanges = false;
                System = system;
                ChangeEcb = system.ChangeCommandBuffer;
                DestroyEcb = system.DestroyCommandBuffer;
                ChangeEcbParallel = ChangeEcb.AsParallelWriter();
                DestroyEcb.AsParallelWriter();
            }

            /// <summary>
            /// Replaces both buffers with new ones from the buffer systems. A command buffer system
            /// plays back its buffers in the order they were created, so commands recorded after
            /// this call are applied after everything recorded in the earlier buffers. ChangeEcb
            /// then points at the new buffer, which is also where PushUpdateTask records.
            /// </summary>
            public void RefreshCommandBuffers()
            {
                ChangeEcb     = System.ChangeBufferSystem.CreateCommandBuffer();
                ChangeEcbParallel = ChangeEcb.AsParallelWriter();
                DestroyEcb    = System.DestroyBufferSystem.CreateCommandBuffer();
                DestroyEcb.AsParallelWriter();
            }
        }

        /// <summary>
        /// Adds chained helpers for the component filters shared by the selection queries; each
        /// helper returns the same builder so further filters can be appended.
        /// </summary>
        private class SelectQueryBuilder : QueryBuilder
        {
            /// <summary>
            /// Keeps Selectable entities that are not dead, on a tower, pending destruction, marked
            /// for building destruction, the current construction target or in training.
            /// </summary>
            public SelectQueryBuilder NoneUnselectable()
            {
                All<Selectable>();
                None<Dead, UnitOnTower, DelayedDestroy>();
                None<BuildingDestroyRequest, CurrentBuildingForConstruction>();
                None<InTraining>();
                return this;
            }

            /// <summary>
            /// Counterpart used by the cleanup query: Selectable entities that carry any of the
            /// states that make them unselectable, IsInside included.
            /// </summary>
            public SelectQueryBuilder AnyUnselectable()
            {
                All<Selectable>();
                Any<Dead, UnitOnTower, DelayedDestroy>();
                Any<BuildingDestroyRequest, CurrentBuildingForConstruction, IsInside>();
                Any<InTraining>();
                return this;
            }

            /// <summary>
            /// Entities such as enemies, pickable resources, caravans, decorations, berry bushes,
            /// resource sources and environment prefabs; IsMultiSelectable rejects the same
            /// component kinds.
            /// </summary>
            public SelectQueryBuilder AnySingleSelectable()
            {
                Any<Enemy, PickableResource, Caravan>();
                Any<Decoration>();
                Any<BerryBush, ResourceSource, EnvironmentPrefab>();
                return this;
            }

            /// <summary>
            /// Buildings that have a ConstructionTime and are not excluded by NoneUnselectable;
            /// each entry of _buildingQueryMap adds one building kind on top of this.
            /// </summary>
            public SelectQueryBuilder NextBuilding()
            {
                All<BuildingBase, ConstructionTime>();
                NoneUnselectable();
                return this;
            }
        }
        
        /// <summary>
        /// Horizontal plane at height zero with an upward normal; GetRayPoly projects the corners
        /// of the selection rectangle onto it.
        /// </summary>
        private @Plane _groundPlane;

        /// <summary>
        /// One slot per unit cache index; MultiSelectUnitJob claims a slot before looking at a
        /// unit, so a unit listed in several tiles, or reached again by the edge rasterizer, is
        /// tested only once.
        /// </summary>
        private NativeIndexedMarker _unitProcessMarker;
        private NativeIndexedMarker _obstacleProcessMarker;
        /// <summary>
        /// Set by DeselectOneTypeJob after its first deselection; it is reset to false before each
        /// scheduling so only one entity is removed per command.
        /// </summary>
        private NativeReference<bool> _hasRemove;
        /// <summary>
        /// Set by MultiSelectUnitJob when a border selection keeps at least one unit;
        /// MultiSelectBuildingJob then skips its border pass, so units win over buildings in a
        /// drag.
        /// </summary>
        private NativeReference<bool> _anyUnitSelected;
        /// <summary>
        /// Highest PriorityGroup seen so far in a border selection, or -1 when none; hits below it
        /// are dropped, and PreSelectionJob keeps only stack entries whose group equals the final
        /// value.
        /// </summary>
        private NativeReference<int> _priorityGroup;
        /// <summary>
        /// One slot per building cache index; it stops a farm or one of its fields from being
        /// pushed again when several of their obstacles hit the selection.
        /// </summary>
        private NativeIndexedMarker _buildingProcessMarker;

        /// <summary>
        /// Shared result stack: ray jobs and ApplySearchNextBuildingJob push into it, and
        /// SelectionJob or PreSelectionJob read it later in the same update. PrepareRaySelections
        /// and BuildingNext clear it.
        /// </summary>
        private NativeStack<Entity> _selectedEntity;

        /// <summary>
        /// Main query over selected entities that are still selectable; the prepare pass,
        /// RemoveAllSelectionJob and the deselection-by-id jobs iterate it.
        /// </summary>
        private EntityQuery _selectedQuery;
        private EntityQuery _preSelectQuery;
        private EntityQuery _squadSelectionQuery;
        private EntityQuery _noneMultiSelectQuery;
        private EntityQuery _totalUnitSelectQuery;
        private EntityQuery _cleanupQuery;
        private EntityQuery _deselectAllQuery;
        /// <summary>
        /// Matches SelectFromOtherSystemCommand entities; a non-empty query takes precedence over
        /// every other command in the chain.
        /// </summary>
        private EntityQuery _singleSelectFromOtherSystemQuery;

        /// <summary>
        /// Working results for building cycling: the building with the lowest elapsed construction
        /// time, and the lowest one above the last pick. Both are reset to default before every
        /// search.
        /// </summary>
        private NativeReference<BuildingSearchItem> _firstItem;
        private NativeReference<BuildingSearchItem> _nextItem;
        /// <summary>
        /// Per building-search parameter, the elapsed value of the building picked last;
        /// SearchNextBuildingJob uses it as the threshold for the next pick.
        /// </summary>
        private NativeParallelHashMap<int, float> _lastSearchTime;
        /// <summary>
        /// Building-kind queries keyed by the SELECT_ constants; filled once in OnCreateSimulation.
        /// </summary>
        private NativeParallelHashMap<int, EntityQuery> _buildingQueryMap;
        /// <summary>
        /// Target of the most recent single selection. The type-selection commands compare against
        /// it, so a repeated command on the same target switches from single to on-screen type
        /// selection.
        /// </summary>
        private Entity _lastSingleSelection;

        /// <summary>
        /// Job-side helper that selects or deselects one entity through a parallel command buffer,
        /// expanding farms to their fields. Its lookups read the world as it is when the job runs,
        /// not commands still pending in a buffer.
        /// </summary>
        public struct SelectionUtility
        {
            [ReadOnly] private ComponentDataFromEntity<Selected>       _selected;
            [ReadOnly] private ComponentDataFromEntity<FarmField>      _farmField;
            [ReadOnly] private ComponentDataFromEntity<Selectable>     _selectable;
            [ReadOnly] private BufferFromEntity<FarmFieldElement>      _farmFieldElement;

            /// <summary>
            /// All lookups are read-only; a SelectionUtility therefore only records commands and
            /// never changes component data directly.
            /// </summary>
            public SelectionUtility(SystemBase systemBase)
            {
                _selected         = systemBase.GetComponentDataFromEntity<Selected>(true);
                _farmField        = systemBase.GetComponentDataFromEntity<FarmField>(true);
                _selectable       = systemBase.GetComponentDataFromEntity<Selectable>(true);
                _farmFieldElement = systemBase.GetBufferFromEntity<FarmFieldElement>(true);
            }

            /// <summary>
            /// A field entity selects every field listed in its farm's buffer but not the farm
            /// itself. An entity with a field buffer selects itself and then all of its fields.
            /// Anything else is selected alone.
            /// </summary>
            public void Select(Entity e, int idx, EntityCommandBuffer.ParallelWriter ecb, int frameSelectionType = -1)
            {
                // FarmField is checked before the buffer test, so a field is not treated as an
                // entity that owns fields.
                if (_farmField.HasComponent(e))
                {
                    Select(_farmFieldElement[_farmField[e].farm], idx, ecb, frameSelectionType);
                    return;
                }
                
                if(_farmFieldElement.HasComponent(e))
                {
                    InternalSelect(e, idx, ecb, frameSelectionType);
                    Select(_farmFieldElement[e], idx, ecb, frameSelectionType);
                    return;
                }

                InternalSelect(e, idx, ecb, frameSelectionType);
            }

            public void UnitSelect(Entity e, int idx, EntityCommandBuffer.ParallelWriter ecb)
            {
                InternalSelect(e, idx, ecb, NoFrameSelectionType);
            }

            /// <summary>
            /// Fields are skipped here, so deselecting a single field does nothing; only
            /// deselecting its farm clears the fields, and the farm is cleared after them.
            /// </summary>
            public void Deselect(Entity e, int idx, EntityCommandBuffer.ParallelWriter ecb)
            {
                if (_farmField.HasComponent(e)) return;
                if(_farmFieldElement.HasComponent(e))
                    Deselect(_farmFieldElement[e], idx, ecb);
                
                InternalDeselect(e, idx, ecb);
            }

            private void Select(DynamicBuffer<FarmFieldElement> buffer, int idx, EntityCommandBuffer.ParallelWriter ecb, int frameSelectionType = -1)
            {
                for (int i = 0; i < buffer.Length; i++) 
                    InternalSelect(buffer[i].farmField, idx, ecb, frameSelectionType);
            }

            private void Deselect(DynamicBuffer<FarmFieldElement> buffer, int idx, EntityCommandBuffer.ParallelWriter ecb)
            {
                for (int i = 0; i < buffer.Length; i++) 
                    InternalDeselect(buffer[i].farmField, idx, ecb);
            }

            /// <summary>
            /// Adds Selected and SelectionAudioTask and shows the selection entity as Selected.
            /// Entities without Selectable are ignored. With frameSelectionType 3, an entity whose
            /// FrameSelectType is 2 is skipped, while -1 lets every type through.
            /// </summary>
            private void InternalSelect(Entity e, int idx, EntityCommandBuffer.ParallelWriter ecb, int frameSelectionType = -1)
            {
                if (!_selectable.HasComponent(e)) return;

                
                Selectable comp = _selectable[e];
                // The type filter also applies to each field reached through Select, so fields
                // whose FrameSelectType differs from the requested one stay unselected.
                if (frameSelectionType >= 0 && comp.selectableBase.Value.FrameSelectType != frameSelectionType) return;
                ecb.AddComponent<Selected>(idx, e);
                ecb.AddComponent<SelectionAudioTask>(idx, e);
                ecb.SetComponent(idx, comp.selectionEntity, SelectableState.Selected);
            }
            
            /// <summary>
            /// The visual state is reset even when Selected is missing, which also clears a stale
            /// pre-selection highlight.
            /// </summary>
            private void InternalDeselect(Entity e, int idx, EntityCommandBuffer.ParallelWriter ecb)
            {
                if (!_selectable.HasComponent(e)) return;
                
                ecb.SetComponent(idx, _selectable[e].selectionEntity, SelectableState.Deselected);

                // Checked against the world as it is when the job runs, so an entity selected only
                // by a command still waiting in a buffer is not unselected here.
                if (_selected.HasComponent(e))
                    ecb.RemoveComponent<Selected>(idx, e);
            }
        }

        /// <summary>
        /// Scheduled first in every update: removes Selected and PreSelected from entities matched
        /// by the cleanup query, meaning selectable entities that are now dead, on a tower, inside,
        /// in training or otherwise unselectable.
        /// </summary>
        [BurstCompile]
        internal struct CleanupSelectionJob : IJobEntityBatch
        {
            [ReadOnly] private SelectionUtility _selectionUtility;
            [ReadOnly] private EntityTypeHandle _entityTypeHandle;
            [ReadOnly] private ComponentTypeHandle<Selected>       _selectedTypeHandle;
            [ReadOnly] private ComponentTypeHandle<PreSelected>    _preSelectedTypeHandle;
            [WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;

            public static void TryScheduleParallel(SystemJobContext context)
            {
                EntityQuery query = context.System._cleanupQuery;
                // Skipping an empty query also leaves HasChanges false, so no game-state update is
                // queued when there is nothing to clean.
                if (query.IsEmptyIgnoreFilter) return;

                ObjectSelectionSystem system = context.System;
                CleanupSelectionJob job = new CleanupSelectionJob()
                {
                    _selectionUtility       = new SelectionUtility(system),
                    _entityTypeHandle       = system.GetEntityTypeHandle(),
                    _selectedTypeHandle     = system.GetComponentTypeHandle<Selected>(true),
                    _preSelectedTypeHandle  = system.GetComponentTypeHandle<PreSelected>(true),
                    _ecb                    = context.ChangeEcbParallel,
                };
                context.HasChanges       = true;
                system.Dependency = job.ScheduleParallel(query, system.Dependency);
            }

            /// <summary>
            /// The cleanup query is the union of two descriptions, so a chunk may have PreSelected,
            /// Selected or both; the flags are read per chunk.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                bool isSelected              = batchInChunk.Has(_selectedTypeHandle);
                bool isPreSelected       = batchInChunk.Has(_preSelectedTypeHandle);

                // A chunk with neither component needs no commands.
                if (!isSelected && !isPreSelected)
                    return;

                NativeArray<Entity> entities = batchInChunk.GetNativeArray(_entityTypeHandle);
                for (int i = 0; i < entities.Length; i++)
                {
                    Entity e = entities[i];
                    if (isPreSelected)
                        _ecb.RemoveComponent<PreSelected>(batchIndex, e);


                    // Deselection goes through SelectionUtility, so a farm also loses its fields'
                    // selection, while a field on its own is left unchanged.
                    _selectionUtility.Deselect(e, batchIndex, _ecb);
                }
            }
        }

        /// <summary>
        /// Removes Selected and shows Deselected for every entity in the given query; unlike
        /// SelectionUtility it handles each entity by itself, without any farm or field expansion.
        /// </summary>
        [BurstCompile]
        internal struct RemoveAllSelectionJob : IJobEntityBatch
        {
            [ReadOnly] private EntityTypeHandle _entityTypeHandle;
            [ReadOnly] private ComponentTypeHandle<Selectable>     _selectableTypeHandle;
            [WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;

            public static void ScheduleParallel(SystemJobContext context)
                => ScheduleInternal(context, context.System._selectedQuery);

            /// <summary>
            /// Used when adding to a selection: clears only selected entities that cannot be part
            /// of a multi-selection, such as enemies or resources.
            /// </summary>
            public static void DeselectNonMultipleParallel(SystemJobContext context)
                => ScheduleInternal(context, context.System._noneMultiSelectQuery);

            private static void ScheduleInternal(SystemJobContext context, EntityQuery query)
            {
                if (query.IsEmptyIgnoreFilter) return;
                
                ObjectSelectionSystem system = context.System;
                context.HasChanges = true;
                RemoveAllSelectionJob job = new RemoveAllSelectionJob()
                {
                    _entityTypeHandle       = system.GetEntityTypeHandle(),
                    _selectableTypeHandle   = system.GetComponentTypeHandle<Selectable>(true),
                    _ecb                    = context.ChangeEcbParallel,
                };
                context.System.Dependency = job.ScheduleParallel(query, context.System.Dependency);
            }

            /// <summary>
            /// The Selectable array is read per index, so every chunk of the query must contain
            /// Selectable, which both query descriptions require.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                NativeArray<Entity> entities = batchInChunk.GetNativeArray(_entityTypeHandle);
                NativeArray<Selectable> selectables = batchInChunk.GetNativeArray(_selectableTypeHandle);
                for (int i = 0; i < entities.Length; i++)
                {
                    Entity e = entities[i];
                    Selectable selectable = selectables[i];

                    _ecb.RemoveComponent<Selected>(batchIndex, e);
                    _ecb.SetComponent(batchIndex, selectable.selectionEntity, SelectableState.Deselected);
                }
            }
        }

        /// <summary>
        /// Single-threaded job for one selection or deselection target; it records into the
        /// non-parallel change buffer and treats a farm and its fields as one unit.
        /// </summary>
        [BurstCompile]
        private struct SingleSelectionJob : IJob
        {
            [ReadOnly] private bool _isSelection;
            [ReadOnly] private Entity _targetEntity;
            [ReadOnly] private ComponentDataFromEntity<Farm>  _farm;
            [ReadOnly] private ComponentDataFromEntity<FarmField>  _farmField;
            [ReadOnly] private ComponentDataFromEntity<Selectable>  _selectable;
            [ReadOnly] private BufferFromEntity<FarmFieldElement>  _farmFieldElement;

            /// <summary>
            /// Same buffer as the context's parallel writer, recorded from a single job, so no sort
            /// key is needed.
            /// </summary>
            [WriteOnly] private EntityCommandBuffer _ecb;

            public static void ScheduleSelection(SystemJobContext context, Entity targetEntity)
            {
                SingleSelectionJob job = Create(context, targetEntity);
                job._isSelection = true;
                context.HasChanges = true;
                context.System.Dependency = job.Schedule(context.System.Dependency);
            }

            public static void ScheduleDeselection(SystemJobContext context, Entity targetEntity)
            {
                SingleSelectionJob job = Create(context, targetEntity);
                job._isSelection = false;
                context.HasChanges = true;
                context.System.Dependency = job.Schedule(context.System.Dependency);
            }

            private static SingleSelectionJob Create(SystemJobContext context, Entity targetEntity)
            {
                ObjectSelectionSystem system = context.System;
                return new SingleSelectionJob()
                {
                    _targetEntity = targetEntity,
                    _farm = system.GetComponentDataFromEntity<Farm>(true),
                    _farmField = system.GetComponentDataFromEntity<FarmField>(true),
                    _selectable = system.GetComponentDataFromEntity<Selectable>(true),
                    _farmFieldElement = system.GetBufferFromEntity<FarmFieldElement>(true),
                    _ecb                  = context.ChangeEcb,
                };
            }

            /// <summary>
            /// For both directions the order of the checks is the same: a farm, then a field whose
            /// farm is used instead, then any other entity.
            /// </summary>
            public void Execute()
            {
                if (_isSelection)
                {
                    if (_farm.HasComponent(_targetEntity))
                    {
                        SelectFarm(_targetEntity);
                        return;
                    }
                    
                    // Clicking a field acts on its whole farm, so the farm and all of its fields
                    // are selected together.
                    if (_farmField.HasComponent(_targetEntity))
                    {
                        SelectFarm(_farmField[_targetEntity].farm);
                        return;
                    }

                    Select(_targetEntity);
                    return;
                }
                
                if (_farm.HasComponent(_targetEntity))
                {
                    DeselectFarm(_targetEntity);
                    return;
                }
                
                if (_farmField.HasComponent(_targetEntity))
                {
                    DeselectFarm(_farmField[_targetEntity].farm);
                    return;
                }
                Deselect(_targetEntity);
            }

            /// <summary>
            /// Reads Selectable with the indexer, so the target must have Selectable;
            /// SingleSelection checks this for the clicked entity before scheduling.
            /// </summary>
            private void Select(Entity e)
            {
                _ecb.AddComponent<Selected>(e);
                _ecb.AddComponent<SelectionAudioTask>(e);
                var selectable = _selectable[e];
                _ecb.SetComponent(selectable.selectionEntity, SelectableState.Selected);
            }

            /// <summary>
            /// Removes Selected without a presence check; the change buffer records the removal
            /// either way.
            /// </summary>
            private void Deselect(Entity e)
            {
                var selectable = _selectable[e];
                _ecb.SetComponent(selectable.selectionEntity, SelectableState.Deselected);
                _ecb.RemoveComponent<Selected>(e);
            }

            /// <summary>
            /// The farm is selected first, then each field in its FarmFieldElement buffer in buffer
            /// order.
            /// </summary>
            private void SelectFarm(Entity e)
            {
                Select(e);
                
                DynamicBuffer<FarmFieldElement> elements = _farmFieldElement[e];
                for (int i = 0; i < elements.Length; i++)
                    Select(elements[i].farmField);
            }

            private void DeselectFarm(Entity e)
            {
                Deselect(e);
                
                DynamicBuffer<FarmFieldElement> elements = _farmFieldElement[e];
                for (int i = 0; i < elements.Length; i++) 
                    Deselect(elements[i].farmField);
            }
        }

        /// <summary>
        /// Three-mode job over pre-selection state: discard restores what Selected says, prepare
        /// marks current selections as tentatively deselected, and apply turns pre-selection into
        /// real selection. Exactly one mode flag is set per scheduling.
        /// </summary>
        [BurstCompile]
        internal struct PreSelectionResolveJob : IJobEntityBatch
        {
            [ReadOnly] private bool _isDiscard;
            [ReadOnly] private bool _isPrepare;
            [ReadOnly] private bool _isApply;
            [ReadOnly] private EntityTypeHandle _entityTypeHandle;
            [ReadOnly] private ComponentTypeHandle<Selected>     _selectedTypeHandle;
            [ReadOnly] private ComponentTypeHandle<Selectable> _selectableTypeHandle;
            [ReadOnly] private ComponentTypeHandle<PreSelected>  _preSelectedTypeHandle;
            [WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;


            public static void ScheduleDiscardParallel(SystemJobContext context)
            {
                if (context.System._preSelectQuery.IsEmptyIgnoreFilter) return;

                PreSelectionResolveJob job = GetDefault(context);
                job._isDiscard = true;
                job._ecb = context.ChangeEcbParallel;
                context.System.Dependency = job.ScheduleParallel(context.System._preSelectQuery, context.System.Dependency);
            }

            /// <summary>
            /// Used for SetSelection border drags: every selected entity starts as tentatively
            /// deselected, and only entities hit by the drag are marked selected again afterwards.
            /// </summary>
            public static void SchedulePrepareParallel(SystemJobContext context)
            {
                if (context.System._selectedQuery.IsEmptyIgnoreFilter) return;

                // The discard pass scheduled just before removes PreSelected through the old
                // buffer; a fresh buffer plays back later, so the PreSelected added here is not
                // cancelled by that removal.
                context.RefreshCommandBuffers();

                PreSelectionResolveJob job = GetDefault(context);
                job._isPrepare   = true;
                job._ecb         = context.ChangeEcbParallel;
                context.System.Dependency = job.ScheduleParallel(context.System._selectedQuery, context.System.Dependency);
            }

            /// <summary>
            /// Used for additive or subtractive drags: only selected enemies, resources and other
            /// non-multi-selectable entities are marked for removal, because they cannot stay in a
            /// group selection.
            /// </summary>
            public static void ScheduleParallelNoneMultiSelectablePrepare(SystemJobContext context)
            {
                EntityQuery query = context.System._noneMultiSelectQuery;
                if (query.IsEmptyIgnoreFilter) return;

                context.RefreshCommandBuffers();

                PreSelectionResolveJob job = GetDefault(context);
                job._isPrepare   = true;
                job._ecb         = context.ChangeEcbParallel;
                context.System.Dependency = job.ScheduleParallel(query, context.System.Dependency);
            }

            /// <summary>
            /// Runs when the drag ends with BorderSelectCommand; only this mode sets HasChanges,
            /// since only it changes Selected.
            /// </summary>
            public static void ScheduleApplyParallel(SystemJobContext context)
            {
                if (context.System._preSelectQuery.IsEmptyIgnoreFilter) return;

                PreSelectionResolveJob job = GetDefault(context);
                job._isApply = true;
                job._ecb           = context.ChangeEcbParallel;
                context.HasChanges = true;
                context.System.Dependency = job.ScheduleParallel(context.System._preSelectQuery, context.System.Dependency);
            }

            /// <summary>
            /// Fills only the type handles; callers then set one mode flag and the parallel writer.
            /// </summary>
            private static PreSelectionResolveJob GetDefault(SystemJobContext context)
            {
                ObjectSelectionSystem system = context.System;
                return new PreSelectionResolveJob()
                {
                    _entityTypeHandle      = system.GetEntityTypeHandle(),
                    _selectedTypeHandle    = system.GetComponentTypeHandle<Selected>(true),
                    _selectableTypeHandle  = system.GetComponentTypeHandle<Selectable>(true),
                    _preSelectedTypeHandle = system.GetComponentTypeHandle<PreSelected>(true),
                };
            }
            
            /// <summary>
            /// The flags are checked in the order discard, prepare, apply; a job with no flag set
            /// records nothing.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                if (_isDiscard)
                {
                    Discard(batchInChunk, batchIndex);
                    return;
                }

                if (_isPrepare)
                {
                    Prepare(batchInChunk, batchIndex);
                    return;
                }

                if (_isApply)
                {
                    Apply(batchInChunk, batchIndex);
                }
            }

            /// <summary>
            /// Chunks without PreSelected are skipped; the restored visual follows whether the
            /// chunk has Selected, so a drag that is abandoned shows the old selection again.
            /// </summary>
            private void Discard(ArchetypeChunk batchInChunk, int batchIndex)
            {
                
                if (!batchInChunk.Has(_preSelectedTypeHandle))
                    return;

                NativeArray<Entity> entities = batchInChunk.GetNativeArray(_entityTypeHandle);
                NativeArray<Selectable> selectables = batchInChunk.GetNativeArray(_selectableTypeHandle);
                bool isSelected = batchInChunk.Has(_selectedTypeHandle);
                for (int i = 0; i < entities.Length; i++)
                {
                    Entity e = entities[i];
                    Selectable selectable = selectables[i];
                    // The chunk either has Selected or not, so this value is the same for every
                    // entity of the chunk.
                    SelectableState state = isSelected ? SelectableState.Selected : SelectableState.Deselected;
                    
                    _ecb.RemoveComponent<PreSelected>(batchIndex, e);
                    _ecb.SetComponent(batchIndex, selectable.selectionEntity, state);
                }
            }

            /// <summary>
            /// Only chunks with Selected count; the entity keeps Selected and only its visual shows
            /// it as deselected until the drag resolves.
            /// </summary>
            private void Prepare(ArchetypeChunk batchInChunk, int batchIndex)
            {
                if (!batchInChunk.Has(_selectedTypeHandle))
                    return;
                
                NativeArray<Entity> entities = batchInChunk.GetNativeArray(_entityTypeHandle);
                NativeArray<Selectable> selectables = batchInChunk.GetNativeArray(_selectableTypeHandle);
                
                for (int i = 0; i < entities.Length; i++)
                {
                    Entity e = entities[i];
                    Selectable selectable = selectables[i];
                    
                    // Stores a PreSelected value meaning deselect, which PreSelectionJob can
                    // overwrite with a select value for entities hit by the drag.
                    _ecb.AddComponent(batchIndex, e, PreSelected.Deselected);
                    _ecb.SetComponent(batchIndex, selectable.selectionEntity, SelectableState.Deselected);
                }
            }

            /// <summary>
            /// Consumes the PreSelected value of each entity and removes it; the highlight,
            /// Selected and the audio task follow the stored choice.
            /// </summary>
            private void Apply(ArchetypeChunk batchInChunk, int batchIndex)
            {
                if (!batchInChunk.Has(_preSelectedTypeHandle))
                    return;
                
                NativeArray<Entity> entities = batchInChunk.GetNativeArray(_entityTypeHandle);
                NativeArray<Selectable> selectables = batchInChunk.GetNativeArray(_selectableTypeHandle);
                NativeArray<PreSelected> preSelecteds = batchInChunk.GetNativeArray(_preSelectedTypeHandle);
                bool isSelected = batchInChunk.Has(_selectedTypeHandle);
                
                for (int i = 0; i < entities.Length; i++)
                {
                    Entity e = entities[i];
                    Selectable selectable = selectables[i];
                    PreSelected state = preSelecteds[i];
                    
                    _ecb.RemoveComponent<PreSelected>(batchIndex, e);

                    // A PreSelected select value on an entity that is already selected only
                    // refreshes the visual and queues audio again; a deselect value on an
                    // unselected entity only resets the visual.
                    if (state.isSelected)
                    {
                        _ecb.SetComponent(batchIndex, selectable.selectionEntity, SelectableState.Selected);
                        
                        // Selected is added only when the chunk lacks it, so existing selections
                        // are not added twice.
                        if (!isSelected)
                            _ecb.AddComponent<Selected>(batchIndex, e);
                        _ecb.AddComponent<SelectionAudioTask>(batchIndex, e);
                    }
                    else
                    {
                        if (isSelected)
                            _ecb.RemoveComponent<Selected>(batchIndex, e);
                        _ecb.SetComponent(batchIndex, selectable.selectionEntity, SelectableState.Deselected);
                    }
                }
            }
        }
        
        /// <summary>
        /// Selects the entities whose squad marker shares a flag with the requested marker and
        /// deselects every other selected entity in the query; when a non-building member is found,
        /// the squad's formation settings are copied into the shared formation container.
        /// </summary>
        [BurstCompile]
        internal struct SquadSelectionJob : IJobEntityBatch
        {
            [ReadOnly] private Utility.EnumsStorage.SquadMarkerType _squadMarker;
            [ReadOnly] private Utility.FlagUtility<Utility.EnumsStorage.SquadMarkerType, SquadMarkerConverter> _squadUtility;
            [ReadOnly] private SelectionUtility _selectionUtility;
            
            [ReadOnly] private EntityTypeHandle _entityTypeHandle;
            [ReadOnly] private ComponentTypeHandle<Selected> _selectedTypeHandle;
            [ReadOnly] private ComponentTypeHandle<SquadMarker> _squadMarkerTypeHandle;
            [ReadOnly] private ComponentTypeHandle<UnitOnTower> _unitOnTowerTypeHandle;
            [ReadOnly] private ComponentTypeHandle<BuildingBase> _buildingBaseTypeHandle;
            [ReadOnly] private ComponentDataFromEntity<PlaceTowerReference> _placeTowerReferenceData;
            
            [ReadOnly] private NativeParallelHashMap<int, FormationEnvironmentContainer.SquadFormationData> _squadFactorMap;
            /// <summary>
            /// Shared results written from parallel batches; every writer stores the same values
            /// taken from _squadFactorMap for the same marker, so the order of writes does not
            /// change the outcome.
            /// </summary>
            [NativeDisableParallelForRestriction] private NativeReference<int2>          _formationFactor;
            [NativeDisableParallelForRestriction] private NativeReference<float>         _formationDensity;
            [WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;

            /// <summary>
            /// Exits early on an empty query, which leaves HasChanges false and the formation
            /// settings unchanged.
            /// </summary>
            public static void ScheduleParallel(SystemJobContext context)
            {
                EntityQuery query = context.System._squadSelectionQuery;
                if (query.IsEmptyIgnoreFilter) return;

                ObjectSelectionSystem system = context.System;
                FormationEnvironmentContainer formationEnvironmentContainer = context.System.GetSingleton<FormationEnvironmentSingleton>().Container;
                // The command parameter is cast straight to SquadMarkerType, so it is read as a
                // flag value and compared with HasAnyFlag.
                int parameter = context.System.GetSingletonComponent<SelectSquadCommand, CommandParameterData>().parameter;
                SquadSelectionJob job = new SquadSelectionJob()
                {
                    _squadMarker                   = (Utility.EnumsStorage.SquadMarkerType)parameter,
                    _squadUtility                  = Utility.FlagUtility<Utility.EnumsStorage.SquadMarkerType, SquadMarkerConverter>.Create(),
                    _selectionUtility              = new SelectionUtility(context.System),
                    _entityTypeHandle              = system.GetEntityTypeHandle(),
                    _selectedTypeHandle            = system.GetComponentTypeHandle<Selected>(true),
                    _squadMarkerTypeHandle         = system.GetComponentTypeHandle<SquadMarker>(true),
                    _unitOnTowerTypeHandle         = system.GetComponentTypeHandle<UnitOnTower>(true),
                    _buildingBaseTypeHandle        = system.GetComponentTypeHandle<BuildingBase>(true),
                    _placeTowerReferenceData       = system.GetComponentDataFromEntity<PlaceTowerReference>(true),
                    _squadFactorMap                = formationEnvironmentContainer.SquadFactorMap,
                    _formationFactor               = formationEnvironmentContainer.FormationFactor,
                    _formationDensity              = formationEnvironmentContainer.FormationDensity,
                    _ecb                           = context.ChangeEcbParallel,
                };
                context.HasChanges       = true;
                // The job writes into containers owned by the formation singleton, so it waits for
                // that singleton's other writers and then registers itself as one.
                JobHandle writeDeps = SharedNativeContainersUtility.GetWriteDependency<FormationEnvironmentSingleton>(context.System, system.Dependency);
                system.Dependency = job.ScheduleParallel(query, writeDeps);
                SharedNativeContainersUtility.AddWriteDependency<FormationEnvironmentSingleton>(context.System, system.Dependency);
            }

            /// <summary>
            /// The query matches entities with Selected or SquadMarker, so a chunk may lack
            /// SquadMarker or UnitOnTower; chunk GetNativeArray then returns empty arrays, which
            /// the Length tests below detect.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                NativeArray<Entity> entities = batchInChunk.GetNativeArray(_entityTypeHandle);
                NativeArray<SquadMarker> squads = batchInChunk.GetNativeArray(_squadMarkerTypeHandle);
                NativeArray<UnitOnTower> unitPlaces = batchInChunk.GetNativeArray(_unitOnTowerTypeHandle);
                bool isSelected = batchInChunk.Has(_selectedTypeHandle);
                bool isBuilding = batchInChunk.Has(_buildingBaseTypeHandle);

                // An empty array means the chunk does not have the component, so the flag holds
                // for the whole chunk.
                bool hasUnitPlace = unitPlaces.Length > 0;
                bool hasSquad = squads.Length > 0;
                bool foundSomeThing = false;
                for (int i = 0; i < entities.Length; i++)
                {
                    Entity e = entities[i];
                    if (hasSquad && _squadUtility.HasAnyFlag(squads[i].markerType, _squadMarker))
                    {
                        // Buildings can belong to a squad and get selected, but only a
                        // non-building member allows the formation settings to be copied.
                        if (!isBuilding)
                            foundSomeThing = true;

                        if (!isSelected)
                        {
                            // A unit sitting on a tower is replaced by the entity its tower place
                            // refers to, so that entity is what gets selected.
                            if (hasUnitPlace)
                                e = _placeTowerReferenceData[unitPlaces[i].PlacesHolder].Value;
                            _selectionUtility.Select(e, batchIndex, _ecb);
                        }
                    }
                    else if (isSelected)
                    {
                        // Entities that are selected but outside the requested squad lose their
                        // selection, so the command replaces rather than adds.
                        _selectionUtility.Deselect(e, batchIndex, _ecb);
                    }
                }

                // Example: a requested marker cast to 4 with an entry in the map copies that
                // entry's factor and density; without an entry, or with only buildings found, the
                // previous values stay.
                if (foundSomeThing && _squadFactorMap.ContainsKey((int)_squadMarker))
                {
                    _formationFactor.Value = _squadFactorMap[(int)_squadMarker].formationFactor;
                    _formationDensity.Value = _squadFactorMap[(int)_squadMarker].formationDensity;
                }
            }
        }
        
        /// <summary>
        /// Selects every friendly unit and deselects any other selected entity in the query, giving
        /// a select-all-units command.
        /// </summary>
        [BurstCompile]
        internal struct TotalUnitSelectionJob : IJobEntityBatch
        {
            [ReadOnly] private SelectionUtility _selectionUtility;
            [ReadOnly] private EntityTypeHandle _entityTypeHandle;
            [ReadOnly] private ComponentTypeHandle<Enemy>  _enemyTypeHandle;
            [ReadOnly] private ComponentTypeHandle<Caravan> _caravanTypeHandle;
            [ReadOnly] private ComponentTypeHandle<UnitBase>  _unitBaseTypeHandle;
            [ReadOnly] private ComponentTypeHandle<Selected> _selectedTypeHandle;
            [WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;


            public static void ScheduleParallel(SystemJobContext context)
            {
                EntityQuery query = context.System._totalUnitSelectQuery;
                if (query.IsEmptyIgnoreFilter) return;

                ObjectSelectionSystem system = context.System;
                TotalUnitSelectionJob job = new TotalUnitSelectionJob()
                {
                    _selectionUtility               = new SelectionUtility(context.System),
                    _entityTypeHandle               = system.GetEntityTypeHandle(),
                    _enemyTypeHandle                = system.GetComponentTypeHandle<Enemy>(true),
                    _caravanTypeHandle              = system.GetComponentTypeHandle<Caravan>(true),
                    _unitBaseTypeHandle             = system.GetComponentTypeHandle<UnitBase>(true),
                    _selectedTypeHandle             = system.GetComponentTypeHandle<Selected>(true),
                    _ecb                            = context.ChangeEcbParallel,
                };
                context.HasChanges = true;
                system.Dependency         = job.ScheduleParallel(query, system.Dependency);
            }

            /// <summary>
            /// Flags are per chunk, so each entity of a chunk takes the same branch.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                NativeArray<Entity> entities = batchInChunk.GetNativeArray(_entityTypeHandle);

                bool isUnit = batchInChunk.Has(_unitBaseTypeHandle);
                bool isEnemy = batchInChunk.Has(_enemyTypeHandle);
                bool isCaravan = batchInChunk.Has(_caravanTypeHandle);
                bool isSelected = batchInChunk.Has(_selectedTypeHandle);

                // A chunk of units that is already selected needs nothing, and a chunk that is
                // neither a unit nor selected needs nothing either.
                if (isUnit & isSelected) return;
                if (!isUnit && !isSelected) return;

                for (int i = 0; i < entities.Length; i++)
                {
                    // Example: an unselected worker chunk is selected, a selected building chunk
                    // is deselected, and an unselected caravan unit chunk falls through both tests
                    // and is left unchanged.
                    if (isUnit && !isEnemy && !isCaravan) _selectionUtility.UnitSelect(entities[i], batchIndex, _ecb);
                    else if (isSelected) _selectionUtility.Deselect(entities[i], batchIndex, _ecb);
                }
            }
        }
        
        /// <summary>
        /// Finds the next building of one kind to cycle to, ordered by ConstructionTime.elapsed.
        /// Scheduled single-threaded, because every batch writes the same two references.
        /// </summary>
        [BurstCompile]
        internal struct SearchNextBuildingJob : IJobEntityBatch
        {
            [ReadOnly] private float _elapsedThreshold;
            [ReadOnly] private EntityTypeHandle _entityTypeHandle;
            [ReadOnly] private ComponentTypeHandle<ConstructionTime> _constructionTimeTypeHandle;

            private NativeReference<BuildingSearchItem> _firstItem;
            private NativeReference<BuildingSearchItem> _nextItem;

            /// <summary>
            /// BuildingNext checks that the parameter has a query before this indexer is used; an
            /// empty query schedules nothing, and the apply job then finds both items unset.
            /// </summary>
            public static void Schedule(SystemJobContext context, int parameter)
            {
                ObjectSelectionSystem system = context.System;
                EntityQuery query = system._buildingQueryMap[parameter];
                if (query.IsEmptyIgnoreFilter) return;

                // Without an earlier pick the threshold is -1, so any building whose elapsed value
                // is above -1 qualifies as next.
                SearchNextBuildingJob job = new SearchNextBuildingJob()
                {
                    _elapsedThreshold       = system._lastSearchTime.ContainsKey(parameter) ? 
                                                system._lastSearchTime[parameter] : -1,
                    _entityTypeHandle       = system.GetEntityTypeHandle(),
                    _constructionTimeTypeHandle      = system.GetComponentTypeHandle<ConstructionTime>(true),
                    _firstItem              = system._firstItem,
                    _nextItem               = system._nextItem,
                };
                system.Dependency = job.Schedule(query, system.Dependency);
            }

            /// <summary>
            /// Example with elapsed values 3, 7 and 10 and a last pick of 7: first becomes 3 and
            /// next becomes 10. With a last pick of 10, no next exists and the apply job falls back
            /// to 3, which wraps the cycle around.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                NativeArray<Entity> entities = batchInChunk.GetNativeArray(_entityTypeHandle);
                NativeArray<ConstructionTime> progresses = batchInChunk.GetNativeArray(_constructionTimeTypeHandle);
                for (int i = 0; i < entities.Length; i++)
                {
                    Entity e = entities[i];
                    float progress = progresses[i].elapsed;
                    // Entity.Null marks an item that has not been filled yet; BuildingNext resets
                    // both items to default before each search.
                    if (_firstItem.Value.TargetEntity == Entity.Null)
                        _firstItem.Value = new BuildingSearchItem() {TargetEntity = e, constructionTime = progress};
                    else if (_firstItem.Value.constructionTime > progress)
                        _firstItem.Value = new BuildingSearchItem() {TargetEntity = e, constructionTime = progress};

                    // Strictly greater: a building with the same elapsed value as the last pick is
                    // skipped, so equal values are not cycled through.
                    if (progress <= _elapsedThreshold) continue;
                    
                    if (_nextItem.Value.TargetEntity == Entity.Null)
                        _nextItem.Value = new BuildingSearchItem() {TargetEntity = e, constructionTime = progress};
                    else if (_nextItem.Value.constructionTime > progress)
                        _nextItem.Value = new BuildingSearchItem() {TargetEntity = e, constructionTime = progress};
                }
            }
        }
        
        /// <summary>
        /// Deselects one selected entity whose ObjectId matches, or whose section-building data
        /// contains that id, and then stops.
        /// </summary>
        [BurstCompile]
        internal struct DeselectOneTypeJob : IJobEntityBatch
        {
            [ReadOnly] private int                 _objectId;
            [ReadOnly] private SelectionUtility    _selectionUtility;
            [ReadOnly] private EntityTypeHandle _entityTypeHandle;
            [ReadOnly] private ComponentTypeHandle<ObjectId> _objectIdTypeHandle;
            [ReadOnly] private ComponentTypeHandle<SectionBuilding>    _sectionBuildingTypeHandle;
            private NativeReference<bool> _hasRemove;
            [WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;

            public static void TrySchedule(SystemJobContext context, int objectId)
            {
                EntityQuery query = context.System._selectedQuery;
                if (query.IsEmptyIgnoreFilter) return;

                // Written on the main thread before scheduling, so each command starts with no
                // removal done.
                context.System._hasRemove.Value = false;
                ObjectSelectionSystem system = context.System;
                DeselectOneTypeJob job = new DeselectOneTypeJob()
                {
                    _objectId               = objectId,
                    _selectionUtility       = new SelectionUtility(context.System),
                    _entityTypeHandle       = system.GetEntityTypeHandle(),
                    _objectIdTypeHandle     = system.GetComponentTypeHandle<ObjectId>(true),
                    _sectionBuildingTypeHandle   = system.GetComponentTypeHandle<SectionBuilding>(true),
                    _hasRemove              = context.System._hasRemove,
                    _ecb                    = context.ChangeEcbParallel,
                };
                context.HasChanges = true;
                // Scheduled single-threaded, so the flag set by one batch is seen by every later
                // batch and only the first match is removed.
                system.Dependency = job.Schedule(query, system.Dependency);
            }

            /// <summary>
            /// The flag is checked before each chunk and before each entity to stop as soon as one
            /// deselection has been recorded.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                if (_hasRemove.Value) return;
                NativeArray<Entity> entities = batchInChunk.GetNativeArray(_entityTypeHandle);
                NativeArray<ObjectId> objectIds = batchInChunk.GetNativeArray(_objectIdTypeHandle);
                NativeArray<SectionBuilding> sections = batchInChunk.GetNativeArray(_sectionBuildingTypeHandle);

                bool isSectionBuilding = sections.Length > 0;
                for (int i = 0; i < entities.Length; i++)
                {
                    if (_hasRemove.Value) return;
                    bool same = objectIds[i].value == _objectId;
                    // When the ids differ, a section building still counts as a match if its blob
                    // holds the id.
                    if (!same && isSectionBuilding)
                    {
                        SectionBuilding section = sections[i];
                        same = section.Blob.Value.Has(_objectId);
                    }

                    if (same)
                    {
                        _selectionUtility.Deselect(entities[i], batchIndex, _ecb);
                        _hasRemove.Value = true;
                    }
                }
            }
        }

        /// <summary>
        /// Deselects selected entities by id, in two modes: remove every match, or keep only the
        /// matches and deselect everything else.
        /// </summary>
        [BurstCompile]
        internal struct DeselectTypeJob : IJobEntityBatch
        {
            [ReadOnly] private bool _keepType;
            [ReadOnly] private int                 _objectId;
            [ReadOnly] private SelectionUtility    _selectionUtility;
            [ReadOnly] private EntityTypeHandle _entityTypeHandle;
            [ReadOnly] private ComponentTypeHandle<ObjectId> _objectIdTypeHandle;
            [ReadOnly] private ComponentTypeHandle<SectionBuilding>    _sectionBuildingTypeHandle;

            [WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;

            public static void TryKeepScheduleParallel(SystemJobContext context, int objectId)
            {
                EntityQuery query = context.System._selectedQuery;
                if (query.IsEmptyIgnoreFilter) return;

                DeselectTypeJob job = GetJob(context, objectId);
                job._keepType = true;
                context.HasChanges = true;
                context.System.Dependency = job.ScheduleParallel(query, context.System.Dependency);
            }

            public static void TryScheduleParallel(SystemJobContext context, int objectId)
            {
                EntityQuery query = context.System._selectedQuery;
                if (query.IsEmptyIgnoreFilter) return;

                DeselectTypeJob job = GetJob(context, objectId);
                job._keepType = false;
                context.HasChanges = true;
                context.System.Dependency = job.ScheduleParallel(query, context.System.Dependency);
            }

            private static DeselectTypeJob GetJob(SystemJobContext context, int objectId)
            {
                ObjectSelectionSystem system = context.System;
                return new DeselectTypeJob()
                {
                    _objectId             = objectId,
                    _selectionUtility     = new SelectionUtility(context.System),
                    _entityTypeHandle     = system.GetEntityTypeHandle(),
                    _objectIdTypeHandle   = system.GetComponentTypeHandle<ObjectId>(true),
                    _sectionBuildingTypeHandle = system.GetComponentTypeHandle<SectionBuilding>(true),
                    _ecb                  = context.ChangeEcbParallel,
                };
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                NativeArray<Entity> entities = batchInChunk.GetNativeArray(_entityTypeHandle);
                NativeArray<ObjectId> objectIds = batchInChunk.GetNativeArray(_objectIdTypeHandle);
                NativeArray<SectionBuilding> sections = batchInChunk.GetNativeArray(_sectionBuildingTypeHandle);

                bool isSectionBuilding = sections.Length > 0;
                for (int i = 0; i < entities.Length; i++)
                {
                    bool same = objectIds[i].value == _objectId;
                    if (!same && isSectionBuilding)
                    {
                        SectionBuilding section = sections[i];
                        same = section.Blob.Value.Has(_objectId);
                    }

                    // Example with id 12: in keep mode an entity with id 12 stays and one with id
                    // 5 is deselected; in remove mode it is the other way round. A section
                    // building whose blob has 12 counts as id 12.
                    if (_keepType && same) continue;
                    if (!_keepType && !same) continue;

                    _selectionUtility.Deselect(entities[i], batchIndex, _ecb);
                }
            }
        }

        /// <summary>
        /// One candidate of the building search: the entity and the elapsed construction time it
        /// was ranked by.
        /// </summary>
        [Serializable]
        private struct BuildingSearchItem
        {
            public Entity TargetEntity;
            public float constructionTime;
        }
        
        /// <summary>
        /// Picks the result of SearchNextBuildingJob, pushes it onto the shared stack for
        /// SelectionJob, and records its elapsed value for the next search.
        /// </summary>
        [BurstCompile]
        private struct ApplySearchNextBuildingJob : IJob
        {
            [ReadOnly] private int _parameter;
            [ReadOnly] private NativeReference<BuildingSearchItem> _firstItem;
            [ReadOnly] private NativeReference<BuildingSearchItem> _nextItem;
            [WriteOnly] private NativeStack<Entity> _selectedEntity;
            [WriteOnly] private NativeParallelHashMap<int, float> _lastSearchTime;

            public static void Schedule(SystemJobContext context, int parameter)
            {
                ApplySearchNextBuildingJob job = new ApplySearchNextBuildingJob()
                {
                    _parameter           = parameter,
                    _firstItem           = context.System._firstItem,
                    _nextItem            = context.System._nextItem,
                    _selectedEntity      = context.System._selectedEntity,
                    _lastSearchTime      = context.System._lastSearchTime,
                };
                context.System.Dependency = job.Schedule(context.System.Dependency);
            }

            /// <summary>
            /// The next item wins over the first item; if neither was filled, nothing is pushed and
            /// nothing gets selected.
            /// </summary>
            public void Execute()
            {
                BuildingSearchItem searchItem;
                if (_nextItem.Value.TargetEntity != Entity.Null)
                {
                    searchItem = _nextItem.Value;
                }
                else if (_firstItem.Value.TargetEntity != Entity.Null)
                {
                    searchItem = _firstItem.Value;
                }
                else
                {
                    //Nothing near is founded
                    return;
                }
                
                // Only one entity is pushed, so SelectionJob selects that building alone, plus its
                // fields if it is a farm.
                _selectedEntity.Push(searchItem.TargetEntity);
                _lastSearchTime[_parameter] = searchItem.constructionTime;
            }
        }

        /// <summary>
        /// Selects entities through SelectionUtility, either from the shared stack or from a query.
        /// It records into its own command buffer.
        /// </summary>
        [BurstCompile]
        internal struct SelectionJob : IJobEntityBatch, IJobParallelForStack<Entity>
        {
            [ReadOnly] private int                 _frameSelectionType;
            [ReadOnly] private SelectionUtility    _selectionUtility;
            [ReadOnly] private EntityTypeHandle _entityTypeHandle;
            [WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;

            /// <summary>
            /// The new buffer is created after the context's buffer and plays back after it, so
            /// Selected removed by an earlier RemoveAllSelectionJob is added back here for the
            /// chosen entities.
            /// </summary>
            public static void ScheduleParallel(SystemJobContext context, int frameSelectionType = -1)
            {
                ObjectSelectionSystem system = context.System;
                SelectionJob job = new SelectionJob()
                {
                    _frameSelectionType = frameSelectionType,
                    _selectionUtility   = new SelectionUtility(context.System),
                    _entityTypeHandle   = system.GetEntityTypeHandle(),
                    _ecb                = system.ChangeBufferSystem.CreateCommandBuffer().AsParallelWriter(),
                };
                context.HasChanges = true;
                // Reads the stack in batches of 32 entries; the stack must already be filled by
                // jobs earlier in the Dependency chain.
                system.Dependency = job.ScheduleParallel(system._selectedEntity.AsReader(), 32, system.Dependency);
            }
            
            /// <summary>
            /// Query variant for selecting every entity of a building kind; no FrameSelectType
            /// filter applies.
            /// </summary>
            public static void ScheduleParallel(SystemJobContext context, EntityQuery query)
            {
                if (query.IsEmptyIgnoreFilter) return;
                
                ObjectSelectionSystem system = context.System;
                SelectionJob job = new SelectionJob()
                {
                    _frameSelectionType = NoFrameSelectionType,
                    _selectionUtility   = new SelectionUtility(context.System),
                    _entityTypeHandle   = system.GetEntityTypeHandle(),
                    _ecb                = system.ChangeBufferSystem.CreateCommandBuffer().AsParallelWriter(),
                };
                context.HasChanges = true;
                system.Dependency = job.ScheduleParallel(query, system.Dependency);
            }

            [ExcludeFromDocs]
            public void Execute(int jobIndex, int itemIndex, Entity e)
            {
                _selectionUtility.Select(e, jobIndex, _ecb, _frameSelectionType);
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                NativeArray<Entity> entities = batchInChunk.GetNativeArray(_entityTypeHandle);
                for (int i = 0; i < entities.Length; i++)
                    _selectionUtility.Select(entities[i], batchIndex, _ecb, _frameSelectionType);
            }
        }

        /// <summary>
        /// Turns the stack filled by the ray jobs into PreSelected marks and highlights, keeping
        /// only entities of the winning priority group.
        /// </summary>
        [BurstCompile]
        private struct PreSelectionJob : IJobForStack<Entity>
        {
            [ReadOnly] private Utility.EnumsStorage.SelectModificationType _selectionState;
            [ReadOnly] private NativeReference<int> _priorityGroup;
            [ReadOnly] private ComponentDataFromEntity<Selectable>  _selectable;
            [WriteOnly] private EntityCommandBuffer _ecb;

            public static void Schedule(SystemJobContext context, Utility.EnumsStorage.SelectModificationType selectionState)
            {
                PreSelectionJob job = new PreSelectionJob()
                {
                    _selectionState        = selectionState,
                    _priorityGroup         = context.System._priorityGroup,
                    _selectable            = context.System.GetComponentDataFromEntity<Selectable>(true),
                    _ecb                   = context.ChangeEcb,
                };
                context.System.Dependency = job.Schedule(context.System._selectedEntity.AsReader(), context.System.Dependency);
            }

            [ExcludeFromDocs]
            public void Execute(Entity e, int orderIndex)
            {
                // SetSelection and AddSelection both mark hits as to-be-selected; they differ only
                // in which selections the prepare pass marked beforehand. Any other value throws.
                switch (_selectionState)
                {
                    case Utility.EnumsStorage.SelectModificationType.SetSelection:
                    case Utility.EnumsStorage.SelectModificationType.AddSelection: AddSelection(e); break;
                    case Utility.EnumsStorage.SelectModificationType.RemoveSelection: RemoveSelection(e); break;
                    default: throw new NotImplementedException($"Selection modify type '{(int)_selectionState}' is not implemented.");
                }
            }

            /// <summary>
            /// Example: a unit of group 1 pushed first and a building of group 2 pushed later leave
            /// _priorityGroup at 2, so only the building is marked here.
            /// </summary>
            private void AddSelection(Entity e)
            {
                if (!_selectable.HasComponent(e)) return;

                Selectable comp = _selectable[e];
                if (comp.selectableBase.Value.PriorityGroup != _priorityGroup.Value) return;

                _ecb.AddComponent(e, PreSelected.Selected);
                _ecb.SetComponent(comp.selectionEntity, SelectableState.Selected);
            }

            private void RemoveSelection(Entity e)
            {
                if (!_selectable.HasComponent(e)) return;

                Selectable comp = _selectable[e];
                if (comp.selectableBase.Value.PriorityGroup != _priorityGroup.Value) return;
                
                _ecb.AddComponent(e, PreSelected.Deselected);
                _ecb.SetComponent(comp.selectionEntity, SelectableState.Deselected);
            }
        }

        /// <summary>
        /// Collects friendly selectable units on the ground area under the camera or under a border
        /// rectangle into the shared stack, walking the unit cache tile by tile.
        /// </summary>
        [BurstCompile]
        private struct MultiSelectUnitJob : IJob
        {
            [ReadOnly] private bool                         _isFrameSelection;
            [ReadOnly] private int                          _frameSelectionType;
            [ReadOnly] private UniformSpace                 _unitSpace;
            [ReadOnly] private NativeIndexedList<Entity>    _unitCache;
            [ReadOnly] private WorldToScreen                _worldToScreen;
            [ReadOnly] private float4                       _screenBound;
            [ReadOnly] private float3                       _cameraPosition;
            [ReadOnly] private float2x4                     _selectionPoly;

            [ReadOnly] private NativeUniformLayout _unitUniform;
            [ReadOnly] private NativeUniformMultiBoundLayout _unitMultiBoundLayout;
            [ReadOnly] private ComponentDataFromEntity<UnitSizeBase>    _unitSizes;
            [ReadOnly] private ComponentDataFromEntity<Enemy>       _enemy;
            [ReadOnly] private ComponentDataFromEntity<Caravan> _caravan;
            [ReadOnly] private ComponentDataFromEntity<Selectable>  _selectable;
            [ReadOnly] private ComponentDataFromEntity<HideUnitInFog> _hideUnitInFog;
            [ReadOnly] private ComponentDataFromEntity<Translation> _translation;

            /// <summary>
            /// Tiles and edges can reach the same unit, but the unit marker lets each cache index
            /// be pushed at most once.
            /// </summary>
            [WriteOnly] private NativeStack<Entity>.ParallelPushWriter _selectionResults;
            [WriteOnly] private NativeIndexedMarker.ParallelWriter _unitProcessMarker;
            private NativeReference<bool>   _anyUnitSelected;
            private NativeReference<int>    _priorityGroup;
            
            /// <summary>
            /// Frame mode: the whole screen is the bound, no priority groups apply, and
            /// frameSelectionType filters by type unless it is negative.
            /// </summary>
            public static void Schedule(SystemJobContext context, int frameSelectionType)
            {
                Entity cameraEntity = context.System.GetSingleton<MainCameraRoot>().camera;
                Camera camera = context.System.EntityManager.GetComponentObject<Camera>(cameraEntity);
                // The screen bound is (minX, minY, maxX, maxY) in pixels, here the full camera
                // viewport.
                float4 screenBound = new(0, 0, camera.pixelWidth, camera.pixelHeight);
                MultiSelectUnitJob job = GetJob(context.System);
                job._worldToScreen      = WorldToScreen.Create(camera);
                job._screenBound        = screenBound;
                job._cameraPosition     = camera.transform.position;
                job._selectionPoly      = context.System.GetRayPoly(camera, screenBound);
                job._isFrameSelection   = true;
                job._frameSelectionType = frameSelectionType;
                context.System.Dependency = job.Schedule(context.System.Dependency);
            }

            /// <summary>
            /// Border mode: the screen bound is the drag rectangle, and hits compete through
            /// priority groups.
            /// </summary>
            public static void Schedule(SystemJobContext context, float4 screenBound)
            {
                Entity cameraEntity = context.System.GetSingleton<MainCameraRoot>().camera;
                Camera camera = context.System.EntityManager.GetComponentObject<Camera>(cameraEntity);
                MultiSelectUnitJob job = GetJob(context.System);
                job._worldToScreen      = WorldToScreen.Create(camera);
                job._screenBound        = screenBound;
                job._cameraPosition     = camera.transform.position;
                job._selectionPoly      = context.System.GetRayPoly(camera, screenBound);
                job._isFrameSelection   = false;
                job._frameSelectionType = -1;
                context.System.Dependency = job.Schedule(context.System.Dependency);
            }

            /// <summary>
            /// Takes the spatial data from the unit cache singleton; the job reads it without
            /// registering a dependency on its writers.
            /// </summary>
            private static MultiSelectUnitJob GetJob(ObjectSelectionSystem system)
            {
                UnitCacheContainer unitCacheContainer = system.GetSingleton<UnitCacheSingleton>().Container;
                return new MultiSelectUnitJob()
                {
                    _unitSpace              = unitCacheContainer.UnitSpace,
                    _unitCache              = unitCacheContainer.Cache,
                    _unitUniform            = unitCacheContainer.UniformLayout,
                    _unitMultiBoundLayout   = unitCacheContainer.MultiBoundLayout,
                    _unitSizes              = system.GetComponentDataFromEntity<UnitSizeBase>(true),
                    _enemy                  = system.GetComponentDataFromEntity<Enemy>(true),
                    _caravan                = system.GetComponentDataFromEntity<Caravan>(true),
                    _selectable             = system.GetComponentDataFromEntity<Selectable>(true),
                    _translation            = system.GetComponentDataFromEntity<Translation>(true),
                    _hideUnitInFog          = system.GetComponentDataFromEntity<HideUnitInFog>(true),
                    _selectionResults       = system._selectedEntity.AsParallelPushWriter(),
                    _unitProcessMarker      = system._unitProcessMarker.AsParallelWriter(),
                    _anyUnitSelected        = system._anyUnitSelected,
                    _priorityGroup          = system._priorityGroup,
                };
            }

            /// <summary>
            /// Tiles inside the polygon's bounding box are sorted by their corners: all corners
            /// inside takes every unit in the tile, some corners inside tests each unit, none skips
            /// the tile. The edge pass then handles tiles the polygon outline crosses.
            /// </summary>
            [ExcludeFromDocs]
            public void Execute()
            {
                // The selection polygon is in ground coordinates (x and z), so its min and max
                // form the world box that bounds the tile scan.
                float2 screenMin = math.min(math.min(_selectionPoly.c0, _selectionPoly.c1), math.min(_selectionPoly.c2, _selectionPoly.c3));
                float2 screenMax = math.max(math.max(_selectionPoly.c0, _selectionPoly.c1), math.max(_selectionPoly.c2, _selectionPoly.c3));
                // Converts the world box into a range of tile coordinates; coordinates outside the
                // space are skipped below.
                UniformBound worldBound = new UniformBound(_unitSpace.WorldToLocalBound(new float4(screenMin, screenMax)));
                for (int i = 0; i < worldBound.Length; i++)
                {
                    int2 boundPosition = worldBound.Get(i);
                    if(!_unitSpace.IsInSpace(boundPosition))
                        continue;
                    
                    int4 boundCorners = _unitSpace.LocalToWorldBound(boundPosition);

                    // PolyCheck gives one flag per tile corner, in the order bottom-left,
                    // bottom-right, top-right and top-left of the tile box.
                    bool4 checkPoly = UtilityMethods.PolyCheck(new float2x4(boundCorners.xy, boundCorners.zy, boundCorners.zw, boundCorners.xw), _selectionPoly);
                    // A tile fully inside the polygon uses the plain layout without a per-unit
                    // screen test.
                    if (math.all(checkPoly))
                    {
                        NativeArray<int> tiles = _unitUniform.AsNativeArray(_unitSpace.LocalToIndex(boundPosition));
                        for (int j = 0; j < tiles.Length; j++)
                        {
                            int cacheIndex = tiles[j];
                            // The slot is claimed before the fog test, so a hidden unit is not
                            // tested again in this pass.
                            if (_unitProcessMarker.CompareExchangeMark(cacheIndex, ENTITY_PROCESS_SPINLOCK, ENTITY_CAN_BE_PROCESSED) != 0) continue;
                            Entity unitEntity = _unitCache[cacheIndex];

                            //Skip units in fog
                            if(_hideUnitInFog.HasComponent(unitEntity) && _hideUnitInFog[unitEntity].Value > 0) continue;

                            if (_selectable.HasComponent(unitEntity)
                                && !_enemy.HasComponent(unitEntity)
                                && !_caravan.HasComponent(unitEntity))
                            {
                                TryPush(unitEntity);
                            }
                        }
                    }
                    else if (math.any(checkPoly))
                    {
                        // A partly covered tile uses the multi-bound layout, and each unit there
                        // must pass the screen-space test in HasCollision.
                        int tilePosition = _unitSpace.LocalToIndex(boundPosition);
                        NativeArray<int> tiles = _unitMultiBoundLayout.AsNativeArray(tilePosition);
                        for (int j = 0; j < tiles.Length; j++)
                        {
                            int cacheIndex = tiles[j];
                            if (_unitProcessMarker.CompareExchangeMark(cacheIndex, ENTITY_PROCESS_SPINLOCK, ENTITY_CAN_BE_PROCESSED) != 0) continue;
                            Entity unitEntity = _unitCache[cacheIndex];
                            
                            //Skip units in fog
                            if(_hideUnitInFog.HasComponent(unitEntity) && _hideUnitInFog[unitEntity].Value > 0) continue;

                            if (_selectable.HasComponent(unitEntity)
                                && !_enemy.HasComponent(unitEntity)
                                && !_caravan.HasComponent(unitEntity)
                                && HasCollision(unitEntity))
                            {
                                TryPush(unitEntity);
                            }
                        }
                    }
                }

                // Covers tiles that the outline crosses without any tile corner lying inside, for
                // example when the whole polygon fits inside one tile.
                RasterLineEdge(_selectionPoly.c0, _selectionPoly.c1);
                RasterLineEdge(_selectionPoly.c1, _selectionPoly.c2);
                RasterLineEdge(_selectionPoly.c2, _selectionPoly.c3);
                RasterLineEdge(_selectionPoly.c3, _selectionPoly.c0);
            }

            /// <summary>
            /// Frame mode pushes any unit of a matching type. Border mode keeps a running maximum
            /// priority group and pushes only units that reach it.
            /// </summary>
            private void TryPush(Entity unitEntity)
            {
                Selectable selectable = _selectable[unitEntity];
                // A negative frame type takes every unit.
                if (_isFrameSelection)
                {
                    if (_frameSelectionType >= 0 && _frameSelectionType != selectable.selectableBase.Value.FrameSelectType) return;
                    _selectionResults.Push(unitEntity);
                    return;
                }

                // Example: with the current value -1 and a unit of group 1, the value becomes 1; a
                // unit of group 0 then leaves it at 1 and is not pushed; a unit of group 2 raises
                // it to 2 and is pushed.
                int priorityGroup = _priorityGroup.Value < 0 
                                        ? selectable.selectableBase.Value.PriorityGroup 
                                        : math.max(selectable.selectableBase.Value.PriorityGroup, _priorityGroup.Value);
                if (_priorityGroup.Value != priorityGroup)
                {
                    _priorityGroup.Value = priorityGroup;
                }

                // Units pushed earlier under a lower group stay on the stack; PreSelectionJob
                // drops them later by comparing with the final value.
                if (selectable.selectableBase.Value.PriorityGroup != priorityGroup) return;
                
                _anyUnitSelected.Value = true;
                _selectionResults.Push(unitEntity);
            }

            /// <summary>
            /// Builds a vertical quad across the line of sight through the unit, plus four points
            /// shifted along that line, projects all eight to the screen and reports a hit if any
            /// point lies inside the screen bound.
            /// </summary>
            private bool HasCollision(Entity unitEntity)
            {
                float3 unitPosition = _translation[unitEntity].Value;
                UnitSizeBaseData size = _unitSizes[unitEntity].value.Value;
                
                // Example: camera above (0, 0), unit at (10, 0, 0), radius 1: right becomes (1, 0,
                // 0), ortho (0, 0, 1), and the base points are (10, 0, 1) and (10, 0, -1).
                float2 dir = (unitPosition.xz - _cameraPosition.xz);
                float3 right = math.normalizesafe(new float3(dir.x, 0, dir.y)) * size.selectionRadius;
                float3 ortho = new float3(-right.z, 0, right.x);
                float3 bottomRight = unitPosition + ortho;
                float3 bottomLeft = unitPosition - ortho;
                float3 topRight = bottomRight + new float3(0, size.height, 0);
                float3 topLeft = bottomLeft + new float3(0, size.height, 0);
                
                float2 screenBottomRight = bottomRight.ConvertWorldToScreenCoordinates(_worldToScreen);
                float2 screenBottomLeft = bottomLeft.ConvertWorldToScreenCoordinates(_worldToScreen);
                float2 screenTopRight = topRight.ConvertWorldToScreenCoordinates(_worldToScreen);
                float2 screenTopLeft = topLeft.ConvertWorldToScreenCoordinates(_worldToScreen);
                // Any single projected point inside the bound is enough; a unit whose points all
                // lie outside the bound is rejected even if it spans the bound.
                if(UtilityMethods.IsAllBetween(screenBottomRight, _screenBound) ||
                   UtilityMethods.IsAllBetween(screenBottomLeft, _screenBound) ||
                   UtilityMethods.IsAllBetween(screenTopRight, _screenBound) ||
                   UtilityMethods.IsAllBetween(screenTopLeft, _screenBound))
                   return true;

                // The same example gives side points at x 9 near the ground and x 11 at the top.
                // When the unit sits right below the camera, normalizesafe returns zero and every
                // point collapses onto the unit's axis.
                float3 sideBottomRight = bottomRight - right;
                float3 sideBottomLeft = bottomLeft - right;
                float3 sideTopRight = topRight + right;
                float3 sideTopLeft = topLeft + right;
                
                float2 screenSideBottomRight = sideBottomRight.ConvertWorldToScreenCoordinates(_worldToScreen);
                float2 screenSideBottomLeft = sideBottomLeft.ConvertWorldToScreenCoordinates(_worldToScreen);
                float2 screenSideTopRight = sideTopRight.ConvertWorldToScreenCoordinates(_worldToScreen);
                float2 screenSideTopLeft = sideTopLeft.ConvertWorldToScreenCoordinates(_worldToScreen);
                return UtilityMethods.IsAllBetween(screenSideBottomRight, _screenBound) ||
                       UtilityMethods.IsAllBetween(screenSideBottomLeft, _screenBound) ||
                       UtilityMethods.IsAllBetween(screenSideTopRight, _screenBound) ||
                       UtilityMethods.IsAllBetween(screenSideTopLeft, _screenBound);
            }

            /// <summary>
            /// Walks the tiles along one edge of the selection polygon after clamping it to the
            /// unit space; an edge fully outside the space is skipped.
            /// </summary>
            private void RasterLineEdge(float2 from, float2 to)
            {
                // ClampLine reports whether the edge still overlaps the space; the clamped
                // endpoints are written back into from and to.
                if (_unitSpace.ClampLine(ref from, ref to))
                {
                    UniformLineRasterIterator iterator = UniformLineRasterIterator.Create(_unitSpace, from, to);
                    while (iterator.Next(out int2 tilePosition))
                    {
                        if (!_unitSpace.IsInSpace(tilePosition))
                            continue;
                        
                        if (_unitSpace.IsInSpace(tilePosition))
                        {
                            int tilePos = _unitSpace.LocalToIndex(tilePosition);
                            NativeArray<int> tiles = _unitMultiBoundLayout.AsNativeArray(tilePos);
                            for (int j = 0; j < tiles.Length; j++)
                            {
                                int cacheIndex = tiles[j];
                                if (_unitProcessMarker.CompareExchangeMark(cacheIndex, ENTITY_PROCESS_SPINLOCK, ENTITY_CAN_BE_PROCESSED) != 0) continue;
                                Entity unitEntity = _unitCache[cacheIndex];

                                //Skip units in fog
                                if(_hideUnitInFog.HasComponent(unitEntity) && _hideUnitInFog[unitEntity].Value > 0) continue;

                                if (_selectable.HasComponent(unitEntity)
                                    && !_enemy.HasComponent(unitEntity)
                                    && !_caravan.HasComponent(unitEntity)
                                    && HasCollision(unitEntity))
                                {
                                    TryPush(unitEntity);
                                }
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Building counterpart of MultiSelectUnitJob: walks the obstacle cache, maps each obstacle
        /// to its parent entity and pushes selectable, non-hostile, non-resource parents, expanding
        /// farms to their fields.
        /// </summary>
        [BurstCompile]
        private struct MultiSelectBuildingJob : IJob
        {
            [ReadOnly] private float2x4                                 _selectionPoly;
            [ReadOnly] private float4                                   _screenBound;
            [ReadOnly] private WorldToScreen                            _worldToScreen;
            [ReadOnly] private bool                                     _isFrameSelection;
            [ReadOnly] private bool                                     _isInBuildSelection;
            [ReadOnly] private bool                                     _isInUpgradeSelection;
            [ReadOnly] private int                                      _frameSelectionType;
            [ReadOnly] private UniformSpace                             _obstacleSpace;
            [ReadOnly] private NativeIndexedList<Entity>                _obstacleCache;
            [ReadOnly] private NativeUniformMultiBoundLayout            _obstacleUniformBoundMultiBound;
            [ReadOnly] private ComponentDataFromEntity<CollisionObstacleBase>   _collisionObstacle;
            [ReadOnly] private ComponentDataFromEntity<Enemy>       _enemy;
            [ReadOnly] private ComponentDataFromEntity<BerryBush>               _berryBush;
            [ReadOnly] private ComponentDataFromEntity<Decoration>              _decoration;
            [ReadOnly] private ComponentDataFromEntity<ResourceSource>          _resourceSource;
            [ReadOnly] private ComponentDataFromEntity<PickableResource>        _pickableResource;
            [ReadOnly] private ComponentDataFromEntity<EnvironmentPrefab>       _environmentPrefab;
            [ReadOnly] private ComponentDataFromEntity<Parent>                  _parent;
            [ReadOnly] private ComponentDataFromEntity<Selectable>      _selectable;
            [ReadOnly] private ComponentDataFromEntity<InConstruction>   _inBuild;
            [ReadOnly] private ComponentDataFromEntity<InUpgrade>    _inUpgrade;
            [ReadOnly] private ComponentDataFromEntity<LocalToWorld>            _localToWorld;
            [ReadOnly] private ComponentDataFromEntity<BuildingCacheState>      _cacheState;
            [ReadOnly] private ComponentDataFromEntity<Farm>            _farm;
            [ReadOnly] private ComponentDataFromEntity<FarmField>       _farmField;
            [ReadOnly] private BufferFromEntity<FarmFieldElement>       _farmFieldElement;
            [WriteOnly] private NativeStack<Entity>.ParallelPushWriter  _selectionResults;
            [WriteOnly] private NativeIndexedMarker.ParallelWriter      _obstacleProcessMarker;
            /// <summary>
            /// Shared across ProcessPush calls and claimed with CompareExchangeMark, so a farm and
            /// its fields reach the stack once even when several obstacles hit them.
            /// </summary>
            [NativeDisableParallelForRestriction] private NativeIndexedMarker  _buildingProcessMarker;
            private NativeReference<bool>                               _anyUnitSelected;
            private NativeReference<int>                                _priorityGroup;
            
            /// <summary>
            /// Frame mode used by the on-screen type commands: a parent qualifies only if its
            /// FrameSelectType matches and its InConstruction and InUpgrade presence equals the
            /// target's.
            /// </summary>
            public static void Schedule(SystemJobContext context, int frameSelectionType, bool inBuild, bool inUpgrade)
            {
                Entity cameraEntity = context.System.GetSingleton<MainCameraRoot>().camera;
                Camera camera = context.System.EntityManager.GetComponentObject<Camera>(cameraEntity);
                float4 screenBound = new(0, 0, camera.pixelWidth, camera.pixelHeight);
                MultiSelectBuildingJob job = GetJob(context.System);
                job._worldToScreen      = WorldToScreen.Create(camera);
                job._screenBound        = screenBound;
                job._selectionPoly      = context.System.GetRayPoly(camera, screenBound);
                job._isFrameSelection   = true;
                job._isInBuildSelection = inBuild;
                job._isInUpgradeSelection = inUpgrade;
                job._frameSelectionType = frameSelectionType;
                context.System.Dependency = job.Schedule(context.System.Dependency);
            }

            public static void Schedule(SystemJobContext context, float4 screenBound)
            {
                Entity cameraEntity = context.System.GetSingleton<MainCameraRoot>().camera;
                Camera camera = context.System.EntityManager.GetComponentObject<Camera>(cameraEntity);
                MultiSelectBuildingJob job = GetJob(context.System);
                job._worldToScreen      = WorldToScreen.Create(camera);
                job._screenBound        = screenBound;
                job._selectionPoly      = context.System.GetRayPoly(camera, screenBound);
                job._isFrameSelection   = false;
                job._frameSelectionType = -1;
                context.System.Dependency = job.Schedule(context.System.Dependency);
            }

            /// <summary>
            /// Obstacle spatial data comes from the ray obstacle cache singleton; its entries refer
            /// to obstacle entities, not to the buildings themselves.
            /// </summary>
            private static MultiSelectBuildingJob GetJob(ObjectSelectionSystem system)
            {
                RayObstacleCacheContainer obstacleContainer = system.GetSingleton<RayObstacleCacheSingleton>().Container;
                return new MultiSelectBuildingJob()
                {
                    _obstacleSpace          = obstacleContainer.RayObstacleSpace,
                    _obstacleCache          = obstacleContainer.Cache,
                    _obstacleUniformBoundMultiBound = obstacleContainer.MultiBoundLayout,
                    _collisionObstacle      = system.GetComponentDataFromEntity<CollisionObstacleBase>(true),
                    _enemy                  = system.GetComponentDataFromEntity<Enemy>(true),
                    _resourceSource         = system.GetComponentDataFromEntity<ResourceSource>(true),
                    _berryBush              = system.GetComponentDataFromEntity<BerryBush>(true),
                    _decoration             = system.GetComponentDataFromEntity<Decoration>(true),
                    _pickableResource       = system.GetComponentDataFromEntity<PickableResource>(true),
                    _environmentPrefab      = system.GetComponentDataFromEntity<EnvironmentPrefab>(true),
                    _parent                 = system.GetComponentDataFromEntity<Parent>(true),
                    _selectable             = system.GetComponentDataFromEntity<Selectable>(true),
                    _inBuild                = system.GetComponentDataFromEntity<InConstruction>(true),
                    _inUpgrade              = system.GetComponentDataFromEntity<InUpgrade>(true),
                    _localToWorld           = system.GetComponentDataFromEntity<LocalToWorld>(true),
                    _cacheState             = system.GetComponentDataFromEntity<BuildingCacheState>(true),
                    _farm                   = system.GetComponentDataFromEntity<Farm>(true),
                    _farmField              = system.GetComponentDataFromEntity<FarmField>(true),
                    _farmFieldElement       = system.GetBufferFromEntity<FarmFieldElement>(true),
                    _selectionResults       = system._selectedEntity.AsParallelPushWriter(),
                    _obstacleProcessMarker  = system._obstacleProcessMarker.AsParallelWriter(),
                    _buildingProcessMarker  = system._buildingProcessMarker,
                    _anyUnitSelected        = system._anyUnitSelected,
                    _priorityGroup          = system._priorityGroup,
                };
            }

            /// <summary>
            /// Only tiles with at least one corner inside the polygon are scanned, and every
            /// obstacle there is checked in screen space; the edge pass catches the remaining
            /// tiles.
            /// </summary>
            [ExcludeFromDocs]
            public void Execute()
            {
                // This job is scheduled after MultiSelectUnitJob, so the flag is final here; in
                // border mode any unit found suppresses building selection.
                if (!_isFrameSelection && _anyUnitSelected.Value) return;

                float2 screenMin = math.min(math.min(_selectionPoly.c0, _selectionPoly.c1), math.min(_selectionPoly.c2, _selectionPoly.c3));
                float2 screenMax = math.max(math.max(_selectionPoly.c0, _selectionPoly.c1), math.max(_selectionPoly.c2, _selectionPoly.c3));
                UniformBound worldBound = new UniformBound(_obstacleSpace.WorldToLocalBound(new float4(screenMin, screenMax)));
                for (int i = 0; i < worldBound.Length; i++)
                {
                    int2 boundPosition = worldBound.Get(i);
                    if (!_obstacleSpace.IsInSpace(boundPosition))
                        continue;
                    
                    int4 boundCorners = _obstacleSpace.LocalToWorldBound(boundPosition);
                    
                    // Unlike the unit job there is no cheaper path for fully covered tiles; every
                    // candidate goes through CheckCollision.
                    if (!math.any(UtilityMethods.PolyCheck(new float2x4(boundCorners.xy, boundCorners.zy, boundCorners.zw, boundCorners.xw), _selectionPoly)))
                        continue;

                    int tilePos = _obstacleSpace.LocalToIndex(boundPosition);
                    NativeArray<int> tiles = _obstacleUniformBoundMultiBound.AsNativeArray(tilePos);
                    for (int j = 0; j < tiles.Length; j++)
                    {
                        if (CheckCollision(tiles[j], out Entity parentEntity))
                        {
                            ProcessPush(parentEntity);
                        }
                    }
                }
                
                // Covers tiles crossed by the outline that have no corner inside the polygon.
                RasterLineEdge(_selectionPoly.c0, _selectionPoly.c1);
                RasterLineEdge(_selectionPoly.c1, _selectionPoly.c2);
                RasterLineEdge(_selectionPoly.c2, _selectionPoly.c3);
                RasterLineEdge(_selectionPoly.c3, _selectionPoly.c0);
            }

            /// <summary>
            /// Claims the obstacle slot first, so an obstacle seen from several tiles is tested
            /// once, even when it is rejected.
            /// </summary>
            private bool CheckCollision(int cacheIndex, out Entity parentEntity)
            {
                parentEntity = Entity.Null;
                if (_obstacleProcessMarker.CompareExchangeMark(cacheIndex, ENTITY_PROCESS_SPINLOCK, ENTITY_CAN_BE_PROCESSED) != 0) return false;
                
                Entity obstacleEntity = _obstacleCache[cacheIndex];
                // Obstacles without a Parent are ignored; the parent is the entity that gets
                // selected.
                if (!_parent.HasComponent(obstacleEntity)) return false;
                    
                parentEntity = _parent[obstacleEntity].Value;
                // Enemies, resources, berry bushes, pickable resources, environment prefabs and
                // decorations are never picked by a drag or type selection.
                if (!_selectable.HasComponent(parentEntity)
                    || _enemy.HasComponent(parentEntity)
                    || _resourceSource.HasComponent(parentEntity)
                    || _berryBush.HasComponent(parentEntity)
                    || _pickableResource.HasComponent(parentEntity)
                    || _environmentPrefab.HasComponent(parentEntity)
                    || _decoration.HasComponent(parentEntity)) return false;

                Selectable selectable = _selectable[parentEntity];
                // The type and the construction state must match the target exactly, so a finished
                // barracks does not pick up one still under construction.
                if (_isFrameSelection)
                {
                    if (_frameSelectionType != selectable.selectableBase.Value.FrameSelectType
                        || _inBuild.HasComponent(parentEntity) != _isInBuildSelection) return false;
                }
                    
                if (_isFrameSelection)
                {
                    if (_frameSelectionType != selectable.selectableBase.Value.FrameSelectType) return false;

                    if (_inBuild.HasComponent(parentEntity) != _isInBuildSelection) return false;

                    if (_inUpgrade.HasComponent(parentEntity) != _isInUpgradeSelection) return false;
                }

                // Only after every filter passes is the obstacle projected to the screen.
                return HasCollision(obstacleEntity);
            }

            /// <summary>
            /// Same edge walk as in MultiSelectUnitJob, over the obstacle space and its multi-bound
            /// layout.
            /// </summary>
            private void RasterLineEdge(float2 from, float2 to)
            {
                if (_obstacleSpace.ClampLine(ref from, ref to))
                {
                    UniformLineRasterIterator iterator = UniformLineRasterIterator.Create(_obstacleSpace, from, to);
                    while (iterator.Next(out int2 tilePosition))
                    {
                        if (!_obstacleSpace.IsInSpace(tilePosition))
                            continue;
                        
                        int tilePos = _obstacleSpace.LocalToIndex(tilePosition);
                        NativeArray<int> tiles = _obstacleUniformBoundMultiBound.AsNativeArray(tilePos);
                        for (int j = 0; j < tiles.Length; j++)
                        {
                            if (CheckCollision(tiles[j], out Entity parentEntity))
                            {
                                ProcessPush(parentEntity);
                            }
                        }
                    }
                }
            }
            
            /// <summary>
            /// Projects eight corners of the obstacle's volume: a base at local height zero
            /// spanning plus or minus width and length, and a top at height spanning plus or minus
            /// topWidth and topLength. A hit needs at least one corner inside the screen bound.
            /// </summary>
            private bool HasCollision(Entity obstacleEntity)
            {
                CollisionObstacleBaseData obstacle = _collisionObstacle[obstacleEntity].value.Value;
                float4x4 l2w = _localToWorld[obstacleEntity].Value;
                
                // The local offsets are transformed by LocalToWorld, so the obstacle's rotation
                // and position are taken into account before the projection.
                float2 boundBottomRight = math.mul(l2w, new float4(obstacle.width, 0, obstacle.length, 1)).xyz.ConvertWorldToScreenCoordinates(_worldToScreen);
                float2 boundTopRight = math.mul(l2w, new float4(obstacle.width, 0, -obstacle.length, 1)).xyz.ConvertWorldToScreenCoordinates(_worldToScreen);
                float2 boundBottomLeft = math.mul(l2w, new float4(-obstacle.width, 0, -obstacle.length, 1)).xyz.ConvertWorldToScreenCoordinates(_worldToScreen);
                float2 boundTopLeft = math.mul(l2w, new float4(-obstacle.width, 0, obstacle.length, 1)).xyz.ConvertWorldToScreenCoordinates(_worldToScreen);

                // The top ring can be narrower or wider than the base, which fits tapered shapes
                // such as roofs.
                float2 sideBoundBottomRight = math.mul(l2w, new float4(obstacle.topWidth, obstacle.height, obstacle.topLength, 1)).xyz.ConvertWorldToScreenCoordinates(_worldToScreen);
                float2 sideBoundTopRight = math.mul(l2w, new float4(obstacle.topWidth, obstacle.height, -obstacle.topLength, 1)).xyz.ConvertWorldToScreenCoordinates(_worldToScreen);
                 float2 sideBoundBottomLeft = math.mul(l2w, new float4(-obstacle.topWidth, obstacle.height, -obstacle.topLength, 1)).xyz.ConvertWorldToScreenCoordinates(_worldToScreen);
                float2 sideBoundTopLeft = math.mul(l2w, new float4(-obstacle.topWidth, obstacle.height, obstacle.topLength, 1)).xyz.ConvertWorldToScreenCoordinates(_worldToScreen);
                return UtilityMethods.IsAllBetween(boundBottomRight, _screenBound) ||
                       UtilityMethods.IsAllBetween(boundTopRight, _screenBound) ||
                       UtilityMethods.IsAllBetween(boundBottomLeft, _screenBound) ||
                       UtilityMethods.IsAllBetween(boundTopLeft, _screenBound) ||

                       UtilityMethods.IsAllBetween(sideBoundBottomRight, _screenBound) ||
                       UtilityMethods.IsAllBetween(sideBoundTopRight, _screenBound) ||
                       UtilityMethods.IsAllBetween(sideBoundTopLeft, _screenBound) ||
                       UtilityMethods.IsAllBetween(sideBoundBottomLeft, _screenBound);
            }

            /// <summary>
            /// Border mode applies the same running priority group as the unit job but never sets
            /// _anyUnitSelected; frame mode pushes every qualifying parent.
            /// </summary>
            private void ProcessPush(Entity e)
            {
                Selectable selectable = _selectable[e];
                // Example: with the group at 2, a building of group 1 is dropped here, and one of
                // group 3 raises the value to 3.
                if (!_isFrameSelection)
                {
                    int priorityGroup = _priorityGroup.Value < 0 
                                            ? selectable.selectableBase.Value.PriorityGroup 
                                            : math.max(selectable.selectableBase.Value.PriorityGroup, _priorityGroup.Value);
                    if (_priorityGroup.Value != priorityGroup)
                    {
                        _priorityGroup.Value = priorityGroup;
                    }

                    if (selectable.selectableBase.Value.PriorityGroup != priorityGroup) return;
                }

                // A farm pushes itself and every field, each one only if its building marker slot
                // was still free.
                if (_farm.HasComponent(e))
                {
                    BuildingCacheState cacheState = _cacheState[e];
                    if (_buildingProcessMarker.CompareExchangeMark(cacheState.CacheIndex, ENTITY_PROCESS_SPINLOCK, ENTITY_CAN_BE_PROCESSED) == 0) _selectionResults.Push(e);
                    DynamicBuffer<FarmFieldElement> buffer = _farmFieldElement[e];
                    for (int i = 0; i < buffer.Length; i++)
                    {
                        Entity farmField = buffer[i].farmField;
                        cacheState = _cacheState[farmField];
                        if (_buildingProcessMarker.CompareExchangeMark(cacheState.CacheIndex, ENTITY_PROCESS_SPINLOCK, ENTITY_CAN_BE_PROCESSED) == 0) _selectionResults.Push(farmField);
                    }

                    return;
                }

                // A hit field is redirected to its farm, so the whole farm group is pushed just as
                // if the farm itself were hit.
                if (_farmField.HasComponent(e))
                {
                    e = _farmField[e].farm;
                    BuildingCacheState cacheState = _cacheState[e];
                    if (_buildingProcessMarker.CompareExchangeMark(cacheState.CacheIndex, ENTITY_PROCESS_SPINLOCK, ENTITY_CAN_BE_PROCESSED) == 0) _selectionResults.Push(e);
                    DynamicBuffer<FarmFieldElement> buffer = _farmFieldElement[e];
                    for (int i = 0; i < buffer.Length; i++)
                    {
                        Entity farmField = buffer[i].farmField;
                        cacheState = _cacheState[farmField];
                        if (_buildingProcessMarker.CompareExchangeMark(cacheState.CacheIndex, ENTITY_PROCESS_SPINLOCK, ENTITY_CAN_BE_PROCESSED) == 0) _selectionResults.Push(farmField);
                    }

                    return;
                }
                
                // Other parents are pushed without checking the building marker.
                _selectionResults.Push(e);
            }
        }

        /// <summary>
        /// Records a selection game-state update into the given buffer; it is scheduled last so it
        /// follows every selection job of the update.
        /// </summary>
        [BurstCompile]
        private struct UpdateGameStateJob : IJob
        {
            public EntityCommandBuffer ecb;
            
            public GameStateArchetypesStorage gameStateArchetypesStorage;

            public void Execute()
            {
                gameStateArchetypesStorage.UpdateGameState(ecb, GameStateUpdateTaskType.Selection);
            }
        }

        /// <summary>
        /// Allocates the persistent containers with small starting sizes that UpdateItemCapacity
        /// grows later, and builds all queries once.
        /// </summary>
        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // The plane passes through the origin with an upward normal, so ground points have y
            // equal to zero.
            _groundPlane = new(Vector3.up, float3.zero);

            // The system updates only while the game runs, the UI is initialized and the
            // formation, map, settings and main camera singletons exist.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<UIInitedSingleton>();
            RequireSingletonForUpdate<FormationEnvironmentSingleton>();
            RequireSingletonForUpdate<GlobalMapFriendlySingleton>();

            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            
            RequireSingletonForUpdate<MainCameraRoot>();
            
            // Starting sizes only; each update grows the markers to the capacity of the matching
            // cache.
            _unitProcessMarker = new NativeIndexedMarker(64, Allocator.Persistent);
            _obstacleProcessMarker = new NativeIndexedMarker(64, Allocator.Persistent);
            _buildingProcessMarker = new NativeIndexedMarker(100, Allocator.Persistent);
            
            // Starts with room for 64 entities and is recreated larger when a marker grows.
            _selectedEntity = new NativeStack<Entity>(math.max(64, 64), Allocator.Persistent);
            _hasRemove         = new NativeReference<bool>(Allocator.Persistent);
            _anyUnitSelected   = new NativeReference<bool>(Allocator.Persistent) { Value = false };
            // -1 means that no priority group has been seen yet; PrepareRaySelections restores
            // this value before every ray pass.
            _priorityGroup = new NativeReference<int>(Allocator.Persistent){Value = -1};
            _firstItem         = new NativeReference<BuildingSearchItem>(Allocator.Persistent);
            _nextItem          = new NativeReference<BuildingSearchItem>(Allocator.Persistent);
            _lastSearchTime    = new NativeParallelHashMap<int, float>(32, Allocator.Persistent);
            _buildingQueryMap  = new NativeParallelHashMap<int, EntityQuery>(32, Allocator.Persistent);
            
            // One builder instance is reused for every query description below, each chained from
            // the helper calls that open it.
            SelectQueryBuilder builder = new SelectQueryBuilder();
            
            // Selectable entities that carry Selected and none of the excluding states.
            _selectedQuery = GetEntityQuery(builder
                .NoneUnselectable()
                .All<Selected>()
                .GetDesc());

            // Selectable entities with Selected or PreSelected, used by the discard and apply
            // passes.
            _preSelectQuery = GetEntityQuery(builder
                .NoneUnselectable()
                .Any<Selected, PreSelected>()
                .GetDesc());
            
            // Entities with Selected or SquadMarker, so the squad job can both select members and
            // deselect everything else.
            _squadSelectionQuery = GetEntityQuery(builder
                .Any<Selected, SquadMarker>()
                .GetDesc());
            
            // Units or selected entities, without dead, pending-destruction, enemy or on-tower
            // states; TotalUnitSelectionJob relies on enemies being excluded here.
            _totalUnitSelectQuery = GetEntityQuery(builder
                .Any<UnitBase, Selected>()
                .None<Dead, DelayedDestroy, Enemy>()
                .None<UnitOnTower>()
                .GetDesc());

            // Selected entities that cannot take part in a multi-selection; cleared when
            // selections are added to or removed from.
            _noneMultiSelectQuery = GetEntityQuery(builder
                .NoneUnselectable()
                .AnySingleSelectable()
                .All<Selected>()
                .GetDesc());

            // Guardian cycling covers gates and towers; the following entries each add their
            // building kinds on top of NextBuilding.
            _buildingQueryMap[SELECT_GUARDIAN] = GetEntityQuery(builder
                .NextBuilding()
                .Any<GateBase, TowerData>()
                .GetDesc());
            
            _buildingQueryMap[SELECT_WARRIOR] = GetEntityQuery(builder
                .NextBuilding()
                .Any<Barraks, EngineerGuild, Stables>()
                .GetDesc());
            
            _buildingQueryMap[SELECT_BUILDER] = GetEntityQuery(builder
                .NextBuilding()
                .Any<BuilderHouse>()
                .GetDesc());
            
            _buildingQueryMap[SELECT_GRAVEDIGGER] = GetEntityQuery(builder
                .NextBuilding()
                .Any<GravediggerHouse>()
                .GetDesc());
            
            _buildingQueryMap[SELECT_FORESTER] = GetEntityQuery(builder
                .NextBuilding()
                .Any<ForesterHouse>()
                .GetDesc());
            
            _buildingQueryMap[SELECT_LUMBERJACK] = GetEntityQuery(builder
                .NextBuilding()
                .Any<SawmillHouse>()
                .GetDesc());
            
            _buildingQueryMap[SELECT_MINER] = GetEntityQuery(builder
                .NextBuilding()
                .Any<StoneMine, IronMine>()
                .GetDesc());
            
            _buildingQueryMap[SELECT_FARM] = GetEntityQuery(builder
                .NextBuilding()
                .Any<Farm, FisherHouse, BerryPickerHouse>()
                .GetDesc());

            // Two descriptions in one query: unselectable entities still marked Selected, and
            // unselectable entities with PreSelected but without Selected.
            _cleanupQuery = GetEntityQuery(
                builder.AnyUnselectable().All<Selected>().GetDesc(), 
                builder.AnyUnselectable().All<PreSelected>().None<Selected>().GetDesc());

            // Command entities are only tested for existence; their contents are not read.
            _deselectAllQuery = GetEntityQuery(ComponentType.ReadOnly<DeselectAllCommand>());
            _singleSelectFromOtherSystemQuery = GetEntityQuery(ComponentType.ReadOnly<SelectFromOtherSystemCommand>());
        }

        /// <summary>
        /// Disposes each native container that was created; the queries need no disposal here.
        /// </summary>
        protected override void OnDestroy()
        {
            if (_hasRemove.IsCreated)
                _hasRemove.Dispose();

            if(_firstItem.IsCreated)
                _firstItem.Dispose();

            if(_nextItem.IsCreated)
                _nextItem.Dispose();

            if(_lastSearchTime.IsCreated)
                _lastSearchTime.Dispose();

            if(_buildingQueryMap.IsCreated)
                _buildingQueryMap.Dispose();
            
            if(_unitProcessMarker.IsCreated)
                _unitProcessMarker.Dispose();
            
            if(_obstacleProcessMarker.IsCreated)
                _obstacleProcessMarker.Dispose();
            
            if(_selectedEntity.IsCreated)
                _selectedEntity.Dispose();

            if (_anyUnitSelected.IsCreated)
                _anyUnitSelected.Dispose();
            
            if (_priorityGroup.IsCreated)
                _priorityGroup.Dispose();

            if (_buildingProcessMarker.IsCreated)
                _buildingProcessMarker.Dispose();
        }

        /// <summary>
        /// The ObjectSelectCommand is served independently of the else-if chain, so it can run in
        /// the same update as one chained command. Only the first command found in the chain is
        /// handled.
        /// </summary>
        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // Must run before any scheduling, since it can dispose and recreate containers that
            // the jobs receive.
            UpdateItemCapacity();
            
            // A new context per update picks up the command buffers for this update.
            SystemJobContext context = new SystemJobContext(this);
            // Cleanup goes first so the later jobs of this update do not act on stale selections
            // of unselectable entities.
            CleanupSelectionJob.TryScheduleParallel(context);
            
            // Without an active drag, any leftover pre-selection is discarded and its highlight
            // restored; during a drag BorderSelection discards and rebuilds it itself.
            if (!HasSingleton<BorderPreSelectCommand>() && !HasSingleton<BorderSelectCommand>())
            {
                UI.New.UIViewManager.HideSelectionFrame();
                PreSelectionResolveJob.ScheduleDiscardParallel(context);
            }

            // A click selection; it also records _lastSingleSelection for the type commands that
            // may follow.
            if (HasSingleton<ObjectSelectCommand>())
                SingleSelectionFromCommand<ObjectSelectCommand>(context);
            
            // Requests from other systems take precedence over every input command in the chain.
            if(!_singleSelectFromOtherSystemQuery.IsEmptyIgnoreFilter)
                SingleSelectionFromOtherSystems(context);
            else if(HasSingleton<BorderPreSelectCommand>())
                BorderSelection(context);
            else if(HasSingleton<BorderSelectCommand>())
                PreSelectionResolveJob.ScheduleApplyParallel(context);
            else if (HasSingleton<SelectScreenTypeCommand>()) 
                ObjectTypeScreenSelection(context);
            else if (HasSingleton<FastSelectScreenTypeCommand>()) 
                FastObjectTypeScreenSelection(context);
            else if (HasSingleton<SelectScreenTypeToggleCommand>())
                SelectScreenTypeToggle(context);
            else if (HasSingleton<SelectScreenTypeAddCommand>())
                SelectScreenTypeAdd(context);
            else if (HasSingleton<DeselectAllWithIDCommand>())
                DeselectAllWithID(context);
            else if (HasSingleton<DeselectAllButIDCommand>())
                DeselectAllButID(context);
            else if (HasSingleton<DeselectOneWithIDCommand>())
                DeselectOneWithID(context);
            else if (HasSingleton<SelectSquadCommand>())
                SquadSelectionJob.ScheduleParallel(context);
            else if(HasSingleton<SelectScreenUnitCommand>())
            {
                // Resets the stack, markers and priority before the ray pass; the order of the
                // scheduled jobs matters, because removal, collection and selection each depend on
                // the step before.
                PrepareRaySelections();
                RemoveAllSelectionJob.ScheduleParallel(context);
                MultiSelectUnitJob.Schedule(context, NoFrameSelectionType);
                SelectionJob.ScheduleParallel(context, -1);
            }
            else if (HasSingleton<SelectTotalUnitCommand>())
                TotalUnitSelectionJob.ScheduleParallel(context);
            else if (HasSingleton<SelectNextBuildingCommand>())
                BuildingNext(context);
            else if (HasSingleton<SelectTotalBuildingCommand>())
                TotalBuildingSelection(context);
            else if(!_deselectAllQuery.IsEmptyIgnoreFilter)
                RemoveAllSelectionJob.ScheduleParallel(context);

            // Recorded into the context's current ChangeEcb, which may be a refreshed buffer after
            // a border pre-selection.
            if(context.HasChanges)
                PushUpdateTask(context.ChangeEcb);
        }

        /// <summary>
        /// Keeps the markers at least as large as the caches they index and the stack at least as
        /// large as the largest of them, so cache indices stay in range and pushes fit.
        /// </summary>
        private void UpdateItemCapacity()
        {
            UnitCacheContainer unitCacheContainer = GetSingleton<UnitCacheSingleton>().Container;
            RayObstacleCacheContainer rayCacheContainer = GetSingleton<RayObstacleCacheSingleton>().Container;
            int capacity = _selectedEntity.Capacity;
            // Recreated rather than resized, so the old marks are dropped; PrepareRaySelections
            // clears them before each use anyway.
            if (_unitProcessMarker.Length < unitCacheContainer.Cache.Capacity)
            {
                _unitProcessMarker.Dispose();
                _unitProcessMarker = new NativeIndexedMarker(unitCacheContainer.Cache.Capacity, Allocator.Persistent);
                capacity = math.max(capacity, unitCacheContainer.Cache.Capacity);
            }
            if (_obstacleProcessMarker.Length < rayCacheContainer.Cache.Capacity)
            {
                _obstacleProcessMarker.Dispose();
                _obstacleProcessMarker = new NativeIndexedMarker(rayCacheContainer.Cache.Capacity, Allocator.Persistent);
                capacity = math.max(capacity, rayCacheContainer.Cache.Capacity);
            }
            // The stack is rebuilt only when a marker grew beyond its current capacity; any
            // entries it held are lost.
            if (_selectedEntity.Capacity < capacity)
            {
                _selectedEntity.Dispose();
                _selectedEntity = new NativeStack<Entity>(capacity, Allocator.Persistent);
            }

            BuildingCacheContainer buildingCacheContainer = GetSingleton<BuildingCacheSingleton>().Container;
            if (_buildingProcessMarker.Length < buildingCacheContainer.Cache.Capacity)
            {
                // The building marker is resized in place instead of being recreated.
                _buildingProcessMarker.Resize(buildingCacheContainer.Cache.Capacity);
            }
        }

        /// <summary>
        /// Reads the target and parameter from the singleton command entity of type T.
        /// </summary>
        private void SingleSelectionFromCommand<T>(SystemJobContext context)
            where T : struct, IComponentData
        {
            Entity commandTarget = GetSingletonComponent<T, CommandTargetData>().value;
            int commandParameter = GetSingletonComponent<T, CommandParameterData>().parameter;
            SingleSelection(context, commandTarget, commandParameter);
        }

        /// <summary>
        /// Only the first command is used; every entity of the query is destroyed through the
        /// destroy buffer, so later requests in the same update are dropped.
        /// </summary>
        private void SingleSelectionFromOtherSystems(SystemJobContext context)
        {
            NativeArray<SelectFromOtherSystemCommand> commands = _singleSelectFromOtherSystemQuery.ToComponentDataArray<SelectFromOtherSystemCommand>(Allocator.Temp);
            // A zero parameter makes this a replacing single selection.
            SingleSelection(context, commands[0].targetEntity, NO_POSITIVE_PARAMETER);
            // Destruction is recorded in a buffer, so the command entities stay in place until
            // that buffer plays back.
            context.DestroyEcb.DestroyEntitiesForEntityQuery(_singleSelectFromOtherSystemQuery);
            commands.Dispose();
        }

        /// <summary>
        /// Decides how a click changes the selection. Example: a positive parameter on an
        /// unselected friendly unit adds it, on a selected one removes it, and on an enemy replaces
        /// the whole selection with the enemy.
        /// </summary>
        private void SingleSelection(SystemJobContext context, Entity commandTarget, int commandParameter)
        {
            // Recorded before any test, so even an empty click resets the target that the
            // double-select logic compares with.
            _lastSingleSelection = commandTarget;
            // An additive click on empty ground keeps the current selection unchanged.
            if (commandTarget == Entity.Null && commandParameter > 0)
            {
                return;
            }
            
            // A plain click on empty ground or on a non-selectable entity deselects everything.
            if (commandTarget == Entity.Null || !HasComponent<Selectable>(commandTarget))
            {
                RemoveAllSelectionJob.ScheduleParallel(context);
                return;
            }
            
            // Additive clicks on multi-selectable targets first drop enemies, resources and
            // similar selections, then toggle the target.
            if (commandParameter > 0 && IsMultiSelectable(commandTarget))
            {
                RemoveAllSelectionJob.DeselectNonMultipleParallel(context);
                
                if (HasComponent<Selected>(commandTarget))
                {
                    SingleSelectionJob.ScheduleDeselection(context, commandTarget);
                    return;
                }

                SingleSelectionJob.ScheduleSelection(context, commandTarget);
                return;
            }
            
            // Any other click replaces the selection with the target, together with its farm group
            // if it belongs to one.
            RemoveAllSelectionJob.ScheduleParallel(context);
            SingleSelectionJob.ScheduleSelection(context, commandTarget);
        }

        /// <summary>
        /// Rejects enemies, pickable resources, berry bushes, caravans, decorations, resource
        /// sources and environment prefabs; everything else may join a group selection.
        /// </summary>
        private bool IsMultiSelectable(Entity e)
        {
            if (HasComponent<Enemy>(e) || HasComponent<PickableResource>(e)) return false;
            if(HasComponent<BerryBush>(e) || HasComponent<Caravan>(e) || HasComponent<Decoration>(e) ||
               HasComponent<ResourceSource>(e) || HasComponent<EnvironmentPrefab>(e)) return false;
            
            return true;
        }

        /// <summary>
        /// Must run before a ray pass: it empties the stack, frees every marker slot and resets the
        /// unit flag and the priority group to -1.
        /// </summary>
        private void PrepareRaySelections()
        {
            _selectedEntity.Clear();
            _unitProcessMarker.Clear();
            _obstacleProcessMarker.Clear();
            _buildingProcessMarker.Clear();
            _anyUnitSelected.Value = false;
            _priorityGroup.Value = -1;
        }

        /// <summary>
        /// Rebuilds the pre-selection from scratch in every update while the drag lasts: discard
        /// the last one, mark existing selections per mode, collect hits, then mark the hits.
        /// </summary>
        private void BorderSelection(SystemJobContext context)
        {
            float4 screenBound = GetSingletonComponent<BorderPreSelectCommand, ScreenRectCommandData>().value;
            // Puts the minimum corner in xy and the maximum in zw: (300, 200, 100, 50) becomes
            // (100, 50, 300, 200).
            screenBound = new float4(math.min(screenBound.xy, screenBound.zw), math.max(screenBound.xy, screenBound.zw));
            EnumsStorage.SelectModificationType preSelectionState = (EnumsStorage.SelectModificationType)GetSingletonComponent<BorderPreSelectCommand, CommandParameterData>().parameter;
            PrepareRaySelections();
            PreSelectionResolveJob.ScheduleDiscardParallel(context);
            // A mode other than these three skips the prepare step, and PreSelectionJob then
            // throws for it.
            if (preSelectionState == EnumsStorage.SelectModificationType.SetSelection)
                PreSelectionResolveJob.SchedulePrepareParallel(context);
            else if(preSelectionState == EnumsStorage.SelectModificationType.AddSelection ||
                    preSelectionState == EnumsStorage.SelectModificationType.RemoveSelection)
                PreSelectionResolveJob.ScheduleParallelNoneMultiSelectablePrepare(context);
            // Unit collection runs before building collection, so the building job can see whether
            // any unit was kept.
            MultiSelectUnitJob.Schedule(context, screenBound);
            MultiSelectBuildingJob.Schedule(context, screenBound);
            // Reads the stack filled by both ray jobs and records into the context buffer, which
            // is the refreshed one when a prepare pass ran.
            PreSelectionJob.Schedule(context, preSelectionState);
            UI.New.UIViewManager.ShowSelectionFrame(screenBound.xy, screenBound.zw);
        }

        /// <summary>
        /// First use on a target acts as a single click; repeating it on the same target selects
        /// every entity of that type on screen.
        /// </summary>
        private void ObjectTypeScreenSelection(SystemJobContext context)
        {
            Entity targetEntity = GetSingletonComponent<SelectScreenTypeCommand, CommandTargetData>().value;
            if (targetEntity == Entity.Null) return;

            // Example: command on A while the last single selection is B selects A alone; the same
            // command on A next time selects every on-screen entity of A's type; a third use
            // selects A alone again, since the stored target was reset.
            Entity lastSingleSelection = _lastSingleSelection;
            _lastSingleSelection = Entity.Null;
            if (lastSingleSelection != targetEntity)
            {
                SingleSelectionFromCommand<SelectScreenTypeCommand>(context);
                return;
            }
            
            ObjectTypeScreenSelection(context, targetEntity);
        }
        
        /// <summary>
        /// Skips the single-click step and goes straight to selecting the target's type on screen.
        /// </summary>
        private void FastObjectTypeScreenSelection(SystemJobContext context)
        {
            Entity targetEntity = GetSingletonComponent<FastSelectScreenTypeCommand, CommandTargetData>().value;
            if (targetEntity == Entity.Null) return;

            _lastSingleSelection = Entity.Null;
            ObjectTypeScreenSelection(context, targetEntity);
        }

        /// <summary>
        /// Replaces the selection with every on-screen entity of the target's FrameSelectType;
        /// buildings must also match the target's construction and upgrade state.
        /// </summary>
        private void ObjectTypeScreenSelection(SystemJobContext context, Entity targetEntity)
        {
            if (!IsMultiSelectable(targetEntity)) return;
            
            PrepareRaySelections();
            RemoveAllSelectionJob.ScheduleParallel(context);
            Selectable selectable = GetComponent<Selectable>(targetEntity);
            int frameSelectionType = selectable.selectableBase.Value.FrameSelectType;
            // Buildings are found through obstacles and units through the unit cache; both push
            // into the same stack.
            if(HasComponent<BuildingBase>(targetEntity))
                MultiSelectBuildingJob.Schedule(context, frameSelectionType, HasComponent<InConstruction>(targetEntity), HasComponent<InUpgrade>(targetEntity));
            else
                MultiSelectUnitJob.Schedule(context, frameSelectionType);
            // The type is filtered again here, which also drops farm fields of a different type
            // when farms expand.
            SelectionJob.ScheduleParallel(context, frameSelectionType);
        }

        /// <summary>
        /// Toggles a type on screen: if the target is selected, every selected entity sharing its
        /// ObjectId is deselected; otherwise its type is added without clearing the current
        /// selection.
        /// </summary>
        private void SelectScreenTypeToggle(SystemJobContext context)
        {
            Entity targetEntity = GetSingletonComponent<SelectScreenTypeToggleCommand, CommandTargetData>().value;
            if (targetEntity == Entity.Null) return;
            if (!IsMultiSelectable(targetEntity)) return;
            
            // Deselection matches by ObjectId, not by FrameSelectType, so it removes exactly that
            // kind of object.
            if (HasComponent<Selected>(targetEntity))
            {
                DeselectTypeJob.TryScheduleParallel(context, GetComponent<ObjectId>(targetEntity).value);
                return;
            }
            
            Selectable selectable = GetComponent<Selectable>(targetEntity);
            int frameSelectionType = selectable.selectableBase.Value.FrameSelectType;
            // No RemoveAllSelectionJob here, so the entities found are added to the existing
            // selection.
            PrepareRaySelections();
            if(HasComponent<BuildingBase>(targetEntity))
                MultiSelectBuildingJob.Schedule(context, frameSelectionType, HasComponent<InConstruction>(targetEntity), HasComponent<InUpgrade>(targetEntity));
            else
                MultiSelectUnitJob.Schedule(context, frameSelectionType);
            SelectionJob.ScheduleParallel(context, frameSelectionType);
        }

        /// <summary>
        /// Additive version of the two-step type selection: the first use adds the target by a
        /// single click, the repeat adds every on-screen entity of its type.
        /// </summary>
        private void SelectScreenTypeAdd(SystemJobContext context)
        {
            Entity targetEntity = GetSingletonComponent<SelectScreenTypeAddCommand, CommandTargetData>().value;
            if (targetEntity == Entity.Null) return;
            if (!IsMultiSelectable(targetEntity)) return;

            // The first use passes the command's own parameter to SingleSelection, which, when
            // positive, toggles the target inside the current selection.
            Entity lastSingleSelection = _lastSingleSelection;
            _lastSingleSelection = Entity.Null;
            if (lastSingleSelection != targetEntity)
            {
                SingleSelectionFromCommand<SelectScreenTypeAddCommand>(context);
                return;
            }
            
            Selectable selectable = GetComponent<Selectable>(targetEntity);
            int frameSelectionType = selectable.selectableBase.Value.FrameSelectType;
            PrepareRaySelections();
            if(HasComponent<BuildingBase>(targetEntity))
                MultiSelectBuildingJob.Schedule(context, frameSelectionType, HasComponent<InConstruction>(targetEntity), HasComponent<InUpgrade>(targetEntity));
            else
                MultiSelectUnitJob.Schedule(context, frameSelectionType);
            SelectionJob.ScheduleParallel(context, frameSelectionType);
        }

        /// <summary>
        /// Removes one selected entity of the given id, for example when one portrait is dropped
        /// from a group.
        /// </summary>
        private void DeselectOneWithID(SystemJobContext context)
        {
            int objectId = GetSingletonComponent<DeselectOneWithIDCommand, CommandParameterData>().parameter;
            DeselectOneTypeJob.TrySchedule(context, objectId);
        }

        /// <summary>
        /// Removes every selected entity whose ObjectId or section data matches the id.
        /// </summary>
        private void DeselectAllWithID(SystemJobContext context)
        {
            int objectId = GetSingletonComponent<DeselectAllWithIDCommand, CommandParameterData>().parameter;
            DeselectTypeJob.TryScheduleParallel(context, objectId);
        }

        /// <summary>
        /// Keeps only the selected entities that match the id and deselects the rest.
        /// </summary>
        private void DeselectAllButID(SystemJobContext context)
        {
            int objectId = GetSingletonComponent<DeselectAllButIDCommand, CommandParameterData>().parameter;
            DeselectTypeJob.TryKeepScheduleParallel(context, objectId);
        }

        /// <summary>
        /// Cycles through buildings of one kind: clears the selection, picks the next building by
        /// elapsed construction time and selects it through the stack.
        /// </summary>
        private void BuildingNext(SystemJobContext context)
        {
            int parameter = GetSingletonComponent<SelectNextBuildingCommand, CommandParameterData>().parameter;
            if (!_buildingQueryMap.ContainsKey(parameter))
            {
                Debug.LogError($"Missing entity query for '{(EnumsStorage.SelectBuildingType) parameter}'.");
                return;
            }
            // Both search items must start unset, because the search job takes Entity.Null to mean
            // that nothing was found yet.
            _firstItem.Value = default;
            _nextItem.Value = default;
            _selectedEntity.Clear();
            RemoveAllSelectionJob.ScheduleParallel(context);
            SearchNextBuildingJob.Schedule(context, parameter);
            ApplySearchNextBuildingJob.Schedule(context, parameter);
            SelectionJob.ScheduleParallel(context);
        }

        /// <summary>
        /// Replaces the selection with every building that matches the kind's query.
        /// </summary>
        private void TotalBuildingSelection(SystemJobContext context)
        {
            int parameter = GetSingletonComponent<SelectTotalBuildingCommand, CommandParameterData>().parameter;
            if (!_buildingQueryMap.ContainsKey(parameter))
            {
                Debug.LogError($"Missing entity query for '{(EnumsStorage.SelectBuildingType) parameter}'.");
                return;
            }
            
            RemoveAllSelectionJob.ScheduleParallel(context);
            // The query variant of SelectionJob records into its own buffer created after the
            // context's one, so it plays back after the removals.
            SelectionJob.ScheduleParallel(context, _buildingQueryMap[parameter]);
        }

        /// <summary>
        /// The job uses the given buffer, so the game-state update is played back with that
        /// buffer's selection commands.
        /// </summary>
        private void PushUpdateTask(EntityCommandBuffer ecb)
        {
            GameStateArchetypesStorage gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();
            Dependency = new UpdateGameStateJob
            {
                ecb = ecb,
                
                gameStateArchetypesStorage = gameStateArchetypesStorage
            }.Schedule(Dependency);
        }
        
        /// <summary>
        /// Casts a ray through each corner of the screen rectangle onto the ground plane and
        /// returns the four hit points as (x, z), in order around the rectangle so consecutive
        /// points form the polygon edges.
        /// </summary>
        private float2x4 GetRayPoly(Camera camera, float4 selectionFrame)
        {
            Ray bottomRight = camera.ScreenPointToRay(new float3(selectionFrame.x, selectionFrame.y, 0));
            Ray bottomLeft = camera.ScreenPointToRay(new float3(selectionFrame.z, selectionFrame.y, 0));
            Ray topLeft = camera.ScreenPointToRay(new float3(selectionFrame.z, selectionFrame.w, 0));
            Ray topRight = camera.ScreenPointToRay(new float3(selectionFrame.x, selectionFrame.w, 0));

            // The bool results are ignored; a ray pointing away from the plane gives a negative
            // distance and a parallel ray gives zero.
            _groundPlane.Raycast(bottomRight, out float bottomRightGroundDistance);
            _groundPlane.Raycast(bottomLeft, out float bottomLeftGroundDistance);
            _groundPlane.Raycast(topLeft, out float topLeftGroundDistance);
            _groundPlane.Raycast(topRight, out float topRightGroundDistance);

            // Taking the absolute distance keeps each point on the camera side of the ray; with a
            // zero distance the point is the ray origin.
            return new float2x4(((float3)bottomRight.GetPoint(math.abs(bottomRightGroundDistance))).xz,
                                    ((float3)bottomLeft.GetPoint(math.abs(bottomLeftGroundDistance))).xz,
                                    ((float3)topLeft.GetPoint(math.abs(topLeftGroundDistance))).xz,
                                    ((float3)topRight.GetPoint(math.abs(topRightGroundDistance))).xz);
        }
    }
}
