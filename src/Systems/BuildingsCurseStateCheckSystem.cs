/*
 * For the Undead faction, keeps each player building's disabled state in line with the cursed
 * ground under its footprint, and refreshes game-state views when selected curse spreaders move.
 * Each simulation update schedules two Burst jobs on one chained Dependency, and both write
 * through one parallel writer of the change command buffer: first the building check, then the
 * selected-spreader check. The building check runs only while a CursedGroundTrigger entity exists.
 * It reads the shared friendly global map and records UndeadDisabled, visual and indicator changes
 * per building. All entity changes go through the command buffer, so they only take effect when
 * that buffer is played back.
 */
using Attributes;
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using static ScriptableObjectDefinitions.MissionConfiguration;
using Systems.GameStateSystems;
using Systems.IndicatorsSystems;
using UI.HelpersStorage;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Utility;
using Utility.EntityCommands;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using Utility.Uniform;

namespace Systems
{
    [FactionSystem(GameFaction.Undead)]
    public class BuildingsCurseStateCheckSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Selected curse spreaders that are not enemies; destroyed, exploded or dead ones are
        /// filtered out, so moving them queues no refresh.
        /// </summary>
        private EntityQuery _selectedCurseGroundSpreaders;
        /// <summary>
        /// Used only as a gate: while it matches no entity the building check is not scheduled at
        /// all, and its entities' data is never read here.
        /// </summary>
        private EntityQuery _triggerCursedGroundUpdate;
        /// <summary>
        /// Player buildings that are finished and not queued for destruction; curse spreaders are
        /// excluded, so a spreading building is never disabled by the ground under it.
        /// </summary>
        private EntityQuery _playerBuildings;

        #region CreateDestroy
        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // Nothing in this system runs until a GameRunningSingleton exists.
            RequireSingletonForUpdate<GameRunningSingleton>();
            _selectedCurseGroundSpreaders = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<CursedGroundSpreader>(),
                    ComponentType.ReadOnly<Unity.Transforms.Translation>(),
                    ComponentType.ReadOnly<UnitBase>(),
                    ComponentType.ReadOnly<Selected>()
                },
                None = new[]
                {
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<Exploded>(),
                    ComponentType.ReadOnly<Enemy>(),
                    ComponentType.ReadOnly<Dead>()
                }
            });
            _triggerCursedGroundUpdate = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<CursedGroundTrigger>()
                }
            });
            _playerBuildings = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<BuildingBase>(),
                    ComponentType.ReadOnly<Unity.Transforms.Translation>()
                },
                None = new[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<CursedGroundSpreader>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<Enemy>()
                }
            });
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
        }
        #endregion

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            var gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();
            var changeBufferParallel = ChangeCommandBuffer.AsParallelWriter();
            // The building job is scheduled first, and Dependency is carried into the spreader
            // job, so the spreader job runs after it and both can use the same parallel writer.
            ProcessBuildingsOnCursedGround(gameStateArchetypesStorage, changeBufferParallel);
            ProcessSelectedCursedSpreaders(gameStateArchetypesStorage, changeBufferParallel);
        }

        private void ProcessBuildingsOnCursedGround(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer.ParallelWriter changeBufferParallel)
        {
            // Assigning the handle back to Dependency makes the spreader job and later systems
            // wait for this job.
            Dependency = BuildingsCurseGroundCheckJob.ScheduleParallel(this, _playerBuildings, _triggerCursedGroundUpdate, Dependency, gameStateArchetypesStorage, changeBufferParallel);
        }

        private void ProcessSelectedCursedSpreaders(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer.ParallelWriter changeBufferParallel)
        {
            Dependency = SelectedCursedSpreadersJob.ScheduleParallel(this, _selectedCurseGroundSpreaders, Dependency, gameStateArchetypesStorage, changeBufferParallel);
        }

        [BurstCompile]
        internal struct SelectedCursedSpreadersJob : IJobEntityBatch
        {
            [ReadOnly] private ComponentTypeHandle<CellPosition> _cellPositionHandleRO;
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
            /// <summary>
            /// Taken from the system's LastSystemVersion at schedule time; batches whose
            /// CellPosition version is not newer than this are skipped.
            /// </summary>
            private uint _lastSystemVersion;

            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;

            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, JobHandle dependency, GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer.ParallelWriter changeBufferParallel)
            {
                // The CellPosition handle is requested read-only, so this job does not raise that
                // component's change version itself.
                dependency = new SelectedCursedSpreadersJob
                {
                    _cellPositionHandleRO = system.GetComponentTypeHandle<CellPosition>(true),
                    _gameStateArchetypesStorage = gameStateArchetypesStorage,
                    _lastSystemVersion = system.LastSystemVersion,
                    _changeBufferParallel = changeBufferParallel
                }.ScheduleParallel(query, dependency);
                return dependency;
            }

            /// <summary>
            /// DidChange compares a per-chunk version, so a batch passes whenever anything had
            /// write access to CellPosition in that chunk since this system last ran, even if no
            /// value differs; one pass queues the updates once for the whole batch.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                // the CellPosition is changed when the unit is moved on the battle field, so the job will be triggered once when its position has been changed
                if (!batchInChunk.DidChange(_cellPositionHandleRO, _lastSystemVersion))
                    return;

                // Keyed by batchIndex as the sort key, so every batch that passes queues its own
                // pair of updates.
                _gameStateArchetypesStorage.UpdateGameState(batchIndex, _changeBufferParallel, GameStateUpdateTaskType.LinkFlag);
                _gameStateArchetypesStorage.UpdateGameState(batchIndex, _changeBufferParallel, GameStateUpdateTaskType.Overlay);
            }
        }

        [BurstCompile]
        internal struct BuildingsCurseGroundCheckJob : IJobEntityBatch
        {
            [ReadOnly] private BufferFromEntity<LinkedEntityGroup> _linkedEntityGroupBufferRO;
            [ReadOnly] private ComponentDataFromEntity<IndicatorViewType> _indicatorViewTypeDataRO;

            [ReadOnly] private ComponentTypeHandle<IndicatorReference> _indicatorReferenceHandleRO;
            /// <summary>
            /// Presence of a component is the same for all entities in a chunk, so it is checked
            /// once per batch in Execute.
            /// </summary>
            [ReadOnly] private ComponentTypeHandle<UndeadDisabled> _undeadDisabledHandleRO;
            [ReadOnly] private ComponentTypeHandle<Unity.Transforms.LocalToWorld> _localToWorldHandleRO;
            [ReadOnly] private ComponentTypeHandle<BuildingBase> _buildingBaseHandleRO;
            [ReadOnly] private EntityTypeHandle _entityHandleRO;
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;

            /// <summary>
            /// Holds the curse state per playable cell; reads are guarded by the read dependency
            /// taken in ScheduleParallel.
            /// </summary>
            [ReadOnly] private GlobalMap _globalMap;
            /// <summary>
            /// Converts a building's world bounds into local cell coordinates and flat indices over
            /// the playable area.
            /// </summary>
            [ReadOnly] private UniformSpace _uniformSpace;
            [ReadOnly] private BuildingProcessVisualsUtility _buildingProcessVisualsUtility;

            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;

            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, EntityQuery triggerCursedGroundUpdate, JobHandle dependency, GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer.ParallelWriter changeBufferParallel)
            {
                // The incoming handle is combined with whatever must finish before the global map
                // may be read.
                dependency = SharedNativeContainersUtility.GetReadDependency<GlobalMapFriendlySingleton>(system, dependency);
                var globalMap = SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapFriendlySingleton>(system);
                // IsEmptyIgnoreFilter ignores query filters; with no trigger present the job is
                // skipped and buildings keep their state until a trigger appears.
                if (!triggerCursedGroundUpdate.IsEmptyIgnoreFilter)
                {
                    dependency = new BuildingsCurseGroundCheckJob
                    {
                        _linkedEntityGroupBufferRO = system.GetBufferFromEntity<LinkedEntityGroup>(true),
                        _indicatorViewTypeDataRO = system.GetComponentDataFromEntity<IndicatorViewType>(true),
                        _indicatorReferenceHandleRO = system.GetComponentTypeHandle<IndicatorReference>(true),
                        _undeadDisabledHandleRO = system.GetComponentTypeHandle<UndeadDisabled>(true),
                        _localToWorldHandleRO = system.GetComponentTypeHandle<Unity.Transforms.LocalToWorld>(true),
                        _buildingBaseHandleRO = system.GetComponentTypeHandle<BuildingBase>(true),
                        _entityHandleRO = system.GetEntityTypeHandle(),
                        _gameStateArchetypesStorage = gameStateArchetypesStorage,
                        _globalMap = globalMap,
                        _uniformSpace = UniformSpace.Create(globalMap.PlayableMapRealSize, globalMap.PlayableMapRealSizeHalf, globalMap.CellSize),
                        _buildingProcessVisualsUtility = BuildingProcessVisualsUtility.Initialize(system),
                        _changeBufferParallel = changeBufferParallel
                    }.ScheduleParallel(query, dependency);
                }

                // This also runs when no job was scheduled, so the map read is always recorded
                // with the handle that is returned.
                SharedNativeContainersUtility.AddReadDependency<GlobalMapFriendlySingleton>(system, dependency);
                return dependency;
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var entities = batchInChunk.GetNativeArray(_entityHandleRO);
                var ltwList = batchInChunk.GetNativeArray(_localToWorldHandleRO);
                var buildingBases = batchInChunk.GetNativeArray(_buildingBaseHandleRO);
                // On chunks without IndicatorReference this array is empty; it is only indexed
                // after hasIndicatorReference has been checked.
                var indicatorReferences = batchInChunk.GetNativeArray(_indicatorReferenceHandleRO);

                var hasUndeadDisabled = batchInChunk.Has(_undeadDisabledHandleRO);
                var hasIndicatorReference = batchInChunk.Has(_indicatorReferenceHandleRO);

                // Wraps the writer with this batch's sort key for the indicator helpers.
                var changeBufferParallelCommands = new CommandBufferParallelCommands(_changeBufferParallel, batchIndex);

                // Set only by the indicator step; a disable or enable on its own does not queue
                // the Buildings update.
                var changed = false;

                for (var i = 0; i < buildingBases.Length; i++)
                {
                    var entity = entities[i];
                    // One non-cursed cell is enough. For a four-cell footprint with three cursed
                    // cells this is true and the building is disabled; it is enabled again only
                    // when all four cells are cursed.
                    var hasNonCursedCells = HasNonCursedCells(ltwList[i], buildingBases[i]);

                    // disable building logic
                    ProcessDisable(i, batchIndex, hasNonCursedCells, hasUndeadDisabled, entity);

                    // indicator logic
                    ProcessIndicators(i, batchIndex, hasNonCursedCells, hasIndicatorReference, entity, indicatorReferences, changeBufferParallelCommands, ref changed);
                }

                // Queued at most once per batch, however many buildings changed their indicators.
                if (changed)
                    _gameStateArchetypesStorage.UpdateGameState(batchIndex, _changeBufferParallel, GameStateUpdateTaskType.Buildings);
            }

            /// <summary>
            /// Commands are issued only on a transition: a building not fully on cursed ground that
            /// lacks UndeadDisabled is disabled, and a fully cursed building that has it is
            /// enabled. The other two combinations are left alone. Each transition also creates a
            /// new entity that carries a CheckBuildingUndeadDisabledStateTrigger naming the
            /// building.
            /// </summary>
            private void ProcessDisable(int i, int batchIndex, bool hasNonCursedCells, bool hasUndeadDisabled, Entity entity)
            {
                if (hasNonCursedCells && !hasUndeadDisabled)
                {
                    _changeBufferParallel.AddComponent(batchIndex, _changeBufferParallel.CreateEntity(batchIndex), new CheckBuildingUndeadDisabledStateTrigger(entity));
                    // After playback the building sits in a chunk that has UndeadDisabled, so
                    // later passes see it as disabled and do not repeat these commands.
                    _changeBufferParallel.AddComponent<UndeadDisabled>(batchIndex, entity);
                    _buildingProcessVisualsUtility.Disable(entity, _changeBufferParallel, batchIndex, true);
                    return;
                }

                if (!hasNonCursedCells && hasUndeadDisabled)
                {
                    _changeBufferParallel.AddComponent(batchIndex, _changeBufferParallel.CreateEntity(batchIndex), new CheckBuildingUndeadDisabledStateTrigger(entity));
                    _changeBufferParallel.RemoveComponent<UndeadDisabled>(batchIndex, entity);
                    _buildingProcessVisualsUtility.Enable(entity, _changeBufferParallel, batchIndex, true);
                }
            }

            /// <summary>
            /// Mirrors ProcessDisable for the UndeadDisabled world and UI indicators. It decides
            /// from whether the indicator actually exists, not from the UndeadDisabled component,
            /// so the indicators are corrected even when the component is already in the right
            /// state.
            /// </summary>
            private void ProcessIndicators(int i, int batchIndex, bool hasNonCursedCells, bool hasIndicatorReference, Entity entity, NativeArray<IndicatorReference> indicatorReferences, CommandBufferParallelCommands changeBufferParallelCommands, ref bool triggerUiUpdate)
            {
                // A building without an IndicatorReference counts as having no cursed indicator,
                // so one is added if the building is not fully on cursed ground.
                var hasCursedIndicator = hasIndicatorReference && IndicatorsUtility.HasIndicatorBuilding(IndicatorType.UndeadDisabled, indicatorReferences[i], _linkedEntityGroupBufferRO, _indicatorViewTypeDataRO);

                // add cursed indicator
                if (hasNonCursedCells && !hasCursedIndicator)
                {
                    IndicatorsUtility.AddIndicator(changeBufferParallelCommands, IndicatorType.UndeadDisabled, entity);
                    IndicatorsUtility.AddUiIndicator(changeBufferParallelCommands, UIIndicatorType.UndeadDisabled, entity);

                    // Reaches the caller through ref and causes the Buildings game-state update
                    // for this batch.
                    triggerUiUpdate = true;
                    return;
                }

                // remove cursed indicator
                if (!hasNonCursedCells && hasCursedIndicator)
                {
                    IndicatorsUtility.RemoveIndicator(changeBufferParallelCommands, IndicatorType.UndeadDisabled, entity);
                    IndicatorsUtility.RemoveUiIndicator(changeBufferParallelCommands, UIIndicatorType.UndeadDisabled, entity);

                    triggerUiUpdate = true;
                }
            }

            /// <summary>
            /// Returns true at the first footprint cell that is not cursed, and false when every
            /// cell is cursed, including a footprint that yields no cells. The footprint comes from
            /// the building's world matrix and buildingBase.value.Value.
            /// </summary>
            private bool HasNonCursedCells(Unity.Transforms.LocalToWorld ltw, BuildingBase buildingBase)
            {
                // find the bound of the building footprint
                var localBounds = _uniformSpace.WorldToLocalBound(ltw.Value, buildingBase.value.Value);

                // iterate through each footprint cell
                var buildingFootprintIterator = new UniformSpaceIterator(localBounds);
                while (buildingFootprintIterator.Next(out var localCoordinates))
                {
                    var localIndex = _uniformSpace.LocalToIndex(localCoordinates);
                    // The local grid index is mapped through PlayableCellsIndexes to the index
                    // that Cursed expects.
                    var playableIndex = _globalMap.PlayableCellsIndexes[localIndex];
                    if (!_globalMap.Cursed(playableIndex))
                        return true;
                }

                return false;
            }
        }
    }
}
