/*
 * Turns undead citizens that have walked up to a converter building into resources, and handles
 * the player commands that send selected undead to a converter or cancel their pending conversion.
 * Each update first schedules the cancel job. It then schedules a begin/end resource-update
 * bracket around the convert job, whose per-citizen results collect in a persistent list that a
 * post-process job uses to destroy the converted citizens. The mass-send jobs are scheduled only
 * while a converter building exists and their command singleton is present. Every job is chained
 * through Dependency, and structural changes are recorded in the change and destroy command
 * buffers rather than applied directly.
 */
using Attributes;
using Components;
using Components.Commands;
using Components.Commands.UnitCommands;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using static ScriptableObjectDefinitions.MissionConfiguration;
using Systems.GameStateSystems;
using UI;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using GameState = Systems.GameStateSystems.GameState;

namespace Systems.ResourceSystems
{
    /// <summary>
    /// Three native containers persist across frames and link the convert job to the post-process
    /// job: the resource tracker, the change result and the pending-conversion list. The
    /// post-process job resets the result and the list at the end of every update.
    /// </summary>
    [FactionSystem(GameFaction.Undead)]
    public class UndeadCitizensConvertSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Living, friendly citizens that carry ToInside, meaning they are assigned to a converter;
        /// they are not in training and not queued for destruction. The convert job and the cancel
        /// job both iterate this query.
        /// </summary>
        private EntityQuery _undeadCitizensToConvertQuery;
        /// <summary>
        /// Selected undead citizens with the same exclusions as the to-convert query; the mass-send
        /// jobs iterate only this query, so only the player's current selection is moved.
        /// </summary>
        private EntityQuery _undeadCitizensSelectedQuery;
        /// <summary>
        /// Finished converter buildings that are not queued for destruction. The mass-send path
        /// reads it with GetSingletonEntity, which requires exactly one matching building.
        /// </summary>
        private EntityQuery _undeadConvertersQuery;
        /// <summary>
        /// Navigation helper that is refreshed at the start of every update and then stored in the
        /// cancel and mass-send jobs when they are scheduled.
        /// </summary>
        private Navigation _navigationUtility;
        
        /// <summary>
        /// Passed to the resource end-update step; the post-process job reads its Bones value to
        /// decide how many pending citizens to destroy, then resets it to default.
        /// </summary>
        private NativeReference<ResourceChangeResult> _resourcesChangeResult;
        /// <summary>
        /// Resource tracker bracketed each update by the begin and end resource steps; the convert
        /// job adds each converter's yield to it in between.
        /// </summary>
        private NativeReference<ResourcesChangeTracker> _resourcesContainer;
        /// <summary>
        /// Citizens found inside their converter this update, appended by the convert job and read,
        /// then cleared, by the post-process job.
        /// </summary>
        private NativeList<ConvertedUndeadCitizenData> _toConvertUndeadCitizens;
        
        /// <summary>
        /// One pending conversion: the citizen and the amount its converter is configured to yield.
        /// The post-process job subtracts these amounts from the granted bones to decide where to
        /// stop destroying.
        /// </summary>
        [System.Serializable]
        internal struct ConvertedUndeadCitizenData
        {
            public Entity undeadCitizen;
            public int expectedBonesCount;
        }

        /// <summary>
        /// True only when the mission id equals one fixed constant; copied into the post-process
        /// job, which then emits a custom trigger command carrying the converted count.
        /// </summary>
        private bool _needTriggerCheck;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // The system never updates outside a running game.
            RequireSingletonForUpdate<GameRunningSingleton>();
            
            // Both citizen query descriptions exclude the same five components, so cancel, convert
            // and mass-send all skip dying, ghost, training, enemy and dead citizens.
            var undeadCitizenToConvertQueryDesc = new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<UndeadCitizen>(),
                    ComponentType.ReadOnly<Translation>(),
                    ComponentType.ReadOnly<ToInside>()
                },
                None = new[]
                {
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<GhostCitizen>(),
                    ComponentType.ReadOnly<InTraining>(),
                    ComponentType.ReadOnly<Enemy>(),
                    ComponentType.ReadOnly<Dead>()
                }
            };
            
            var undeadCitizensSelectedQueryDesc = new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<UndeadCitizen>(),
                    ComponentType.ReadOnly<Translation>(),
                    ComponentType.ReadOnly<Selected>()
                },
                None = new[]
                {
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<GhostCitizen>(),
                    ComponentType.ReadOnly<InTraining>(),
                    ComponentType.ReadOnly<Enemy>(),
                    ComponentType.ReadOnly<Dead>()
                }
            };

            // Converters under construction or queued for destruction are excluded, so mass
            // commands cannot target them.
            var undeadConvertersQueryDesc = new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<UndeadConverterBase>(),
                    ComponentType.ReadOnly<BuildingBase>(),
                    ComponentType.ReadOnly<Translation>()
                },
                None = new[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<DelayedDestroy>()
                }
            };
            
            _undeadCitizensToConvertQuery = GetEntityQuery(undeadCitizenToConvertQueryDesc);
            _undeadCitizensSelectedQuery = GetEntityQuery(undeadCitizensSelectedQueryDesc);
            // An EntityQuery built from several descriptions matches entities that satisfy any of
            // them. The system therefore updates when there are assigned citizens or selected
            // citizens, and stays idle when there are neither.
            RequireForUpdate(GetEntityQuery(undeadCitizenToConvertQueryDesc, undeadCitizensSelectedQueryDesc));
            _undeadConvertersQuery = GetEntityQuery(undeadConvertersQueryDesc);
            
            // All three containers use persistent allocation because they survive across updates;
            // OnDestroy releases them.
            _resourcesChangeResult = new NativeReference<ResourceChangeResult>(Allocator.Persistent);
            _resourcesContainer = new NativeReference<ResourcesChangeTracker>(Allocator.Persistent);
            _toConvertUndeadCitizens = new NativeList<ConvertedUndeadCitizenData>(Allocator.Persistent);
            _navigationUtility = Navigation.Initialize(this);
        }
        
        [ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            // Evaluated each time the system starts running, so the flag follows the mission that
            // is currently loaded.
            _needTriggerCheck = GameState.Settings.missionConfiguration.missionId == 1864344745;
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            // Each container is disposed only if it was created, so OnDestroy skips containers
            // that were never allocated.
            if (_resourcesContainer.IsCreated)
            {
                _resourcesContainer.Dispose();
            }
            
            if (_toConvertUndeadCitizens.IsCreated)
            {
                _toConvertUndeadCitizens.Dispose();
            }
            
            if (_resourcesChangeResult.IsCreated)
            {
                _resourcesChangeResult.Dispose();
            }
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // Refreshed before any job is built, because the cancel and mass-send jobs store the
            // helper in their fields at scheduling time.
            _navigationUtility.Update(this);
            // One parallel writer is shared by the cancel and mass-send jobs; each job passes its
            // batchIndex as the sort key for the commands it records.
            var changeBufferParallel = ChangeCommandBuffer.AsParallelWriter();
            
            // Cancel comes first in the dependency chain. Its removal of ToInside is only recorded
            // in the command buffer, so it takes effect when that buffer plays back, not within
            // this update's jobs.
            HandleCancelConvertCommand(changeBufferParallel);
            HandleUndeadCitizensConvert();

            // The mass-send jobs need the converter as a singleton, so they are skipped when none
            // exists. Conversion does not need this check because each citizen carries its own
            // converter reference.
            if (_undeadConvertersQuery.IsEmptyIgnoreFilter)
            {
                return;
            }
            
            // If both command singletons exist in the same update, both jobs run over the same
            // selection, one after the other in the dependency chain.
            HandleUndeadCitizensMassConvert(changeBufferParallel);
            HandleUndeadCitizensMassToBase(changeBufferParallel);
        }

        /// <summary>
        /// Moves the selection to the converter and, with withConvert true, assigns each citizen to
        /// it so the convert job will pick it up.
        /// </summary>
        private void HandleUndeadCitizensMassConvert(EntityCommandBuffer.ParallelWriter changeBufferParallel)
        {
            if (!HasSingleton<SelectedUndeadToConvertCommand>())
            {
                return;
            }
            
            Dependency = MassUndeadSendCommandJob.ScheduleParallel(this, _undeadCitizensSelectedQuery, Dependency, 
                changeBufferParallel, true);
        }
        
        /// <summary>
        /// Same movement as the convert command, but with withConvert false: citizens walk to the
        /// converter without gaining ToInside or a new converter reference.
        /// </summary>
        private void HandleUndeadCitizensMassToBase(EntityCommandBuffer.ParallelWriter changeBufferParallel)
        {
            if (!HasSingleton<SelectedUndeadToBaseCommand>())
            {
                return;
            }
            
            Dependency = MassUndeadSendCommandJob.ScheduleParallel(this, _undeadCitizensSelectedQuery, Dependency, 
                changeBufferParallel, false);
        }
        
        /// <summary>
        /// Runs only while a CancelUndeadConversionCommand exists; the job reads that command
        /// entity's parameter to limit how many citizens are cancelled.
        /// </summary>
        private void HandleCancelConvertCommand(EntityCommandBuffer.ParallelWriter changeBufferParallel)
        {
            if (!HasSingleton<CancelUndeadConversionCommand>())
            {
                return;
            }

            Dependency = UndeadCitizenCancelConvertJob.ScheduleParallel(this, _undeadCitizensToConvertQuery, Dependency, 
                changeBufferParallel, _navigationUtility);
        }
        
        /// <summary>
        /// The order is required. Begin prepares the tracker, the convert job adds to it, and end
        /// receives both the tracker and _resourcesChangeResult. The post-process job then reads
        /// that result and the pending list, so moving it earlier would make it act on an unfilled
        /// result.
        /// </summary>
        private void HandleUndeadCitizensConvert()
        {
            Dependency = ResourceUtility.ScheduleBeginUpdateResource(this, _resourcesContainer, Dependency);
            
            // Scheduled with Schedule, not ScheduleParallel, so the job can append to the shared
            // NativeList and read-modify-write the tracker without a parallel writer.
            Dependency = UndeadCitizenConvertJob.Schedule(this, _undeadCitizensToConvertQuery, Dependency, 
                    ChangeCommandBuffer, _resourcesContainer, _toConvertUndeadCitizens);
        
            Dependency = ResourceUtility.ScheduleEndUpdateResource(this, _resourcesContainer, _resourcesChangeResult, ChangeCommandBuffer, Dependency);
            
            Dependency = UndeadCitizenConvertPostProcessJob
                .Schedule(this, Dependency, DestroyCommandBuffer, ChangeCommandBuffer);
        }

        /// <summary>
        /// Sends every selected undead citizen to a free spot beside the single converter building
        /// using force-move navigation. When _withConvert is set, it also assigns each citizen to
        /// that converter. The job runs in parallel over batches. Within a batch, GetClosestPoint
        /// picks a destination per citizen, either a direct point near the building or a building
        /// edge point chosen by an A* search over map regions.
        /// </summary>
        [BurstCompile]
        internal struct MassUndeadSendCommandJob : IJobEntityBatch
        {
            // rw components
            private ComponentTypeHandle<Navigation.AgentStatus> _agentStatusHandleRW;
            private ComponentTypeHandle<Navigation.AgentTarget> _agentTargetHandleRW;
            
            // ro components
            [ReadOnly] private Entity _converterEntity;
            [ReadOnly] private ComponentDataFromEntity<BuildingBase> _buildingBaseDataRO;
            [ReadOnly] private ComponentDataFromEntity<Translation> _translationDataRO;
            [ReadOnly] private EntityTypeHandle _entityHandleRO;
            [ReadOnly] private ComponentTypeHandle<UndeadLoitering> _undeadLoiteringHandleRO;
            [ReadOnly] private ComponentTypeHandle<UndeadCitizen> _undeadCitizenHandleRO;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;
            [ReadOnly] private ComponentTypeHandle<ToInside> _toInsideHandleRO;
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorageRO;
            /// <summary>
            /// Friendly navigation map used here for area and region ids, free-position lookup,
            /// building edge points, straight-line traversal checks and the region graph for path
            /// search.
            /// </summary>
            [ReadOnly] private GlobalMap _globalMapFriendly;
            [ReadOnly] private Navigation _navigationUtility;
            
            /// <summary>
            /// True for the convert command, false for the to-base command.
            /// </summary>
            [ReadOnly] private bool _withConvert;
            
            /// <summary>
            /// Fight state is written per entity from parallel batches; each entity appears in only
            /// one batch of the query.
            /// </summary>
            [NativeDisableParallelForRestriction]
            private UnitFightState.Accessor _unitFightStateAccessorRW;
            
            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;
            /// <summary>
            /// Copied from ThreadRandomSingleton; used to choose a random usable edge of the
            /// building when no better point is found.
            /// </summary>
            private ThreadRandom _random;
            
            /// <summary>
            /// A* scratch containers that are left unset at scheduling and created inside Execute
            /// with temporary allocation the first time they are found uncreated.
            /// </summary>
            [NativeDisableContainerSafetyRestriction]
            private NativeHeap<AStarTopLevelNode> _openSet;
            
            [NativeDisableContainerSafetyRestriction]
            private NativeParallelHashMap<int, AStarTopLevelNode> _closedSet;

            /// <summary>
            /// Gets the friendly map container and waits for its writers before scheduling.
            /// Afterwards it registers the new job as a reader, so later writers of the map wait
            /// for this job.
            /// </summary>
            public static JobHandle ScheduleParallel(UndeadCitizensConvertSystem system, EntityQuery query,
                JobHandle dependency, EntityCommandBuffer.ParallelWriter changeBufferParallel, bool withConvert)
            {
                var globalMapFriendly = SharedNativeContainersUtility
                    .GetContainer<GlobalMap, GlobalMapFriendlySingleton>(system);
                dependency = SharedNativeContainersUtility.GetReadDependency<GlobalMapFriendlySingleton>(system, 
                    dependency);
                
                dependency = new MassUndeadSendCommandJob
                {
                    // rw
                    _agentStatusHandleRW = system.GetComponentTypeHandle<Navigation.AgentStatus>(),
                    _agentTargetHandleRW = system.GetComponentTypeHandle<Navigation.AgentTarget>(),
                    // ro
                    _converterEntity = system._undeadConvertersQuery.GetSingletonEntity(),
                    _buildingBaseDataRO = system.GetComponentDataFromEntity<BuildingBase>(true),
                    _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _undeadLoiteringHandleRO = system.GetComponentTypeHandle<UndeadLoitering>(true),
                    _undeadCitizenHandleRO = system.GetComponentTypeHandle<UndeadCitizen>(true),
                    _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                    _toInsideHandleRO = system.GetComponentTypeHandle<ToInside>(true),
                    _gameStateArchetypesStorageRO = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _globalMapFriendly = globalMapFriendly,
                    _navigationUtility = system._navigationUtility,
                    
                    _unitFightStateAccessorRW = UnitFightState.Accessor.InitializeAccessor(system),
                    _changeBufferParallel = changeBufferParallel,
                    _random = system.GetSingleton<ThreadRandomSingleton>().Random,
                    _withConvert = withConvert
                }.ScheduleParallel(query, dependency);

                SharedNativeContainersUtility.AddReadDependency<GlobalMapFriendlySingleton>(system, dependency);
                return dependency;
            }

            /// <summary>
            /// Handles each citizen in the batch and writes back its navigation components. If at
            /// least one citizen was actually sent, it requests the resources, population and units
            /// game-state updates once for the whole batch.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                // The open and closed sets are reused across every GetClosestPoint call; each
                // search clears them before use.
                if (!_openSet.IsCreated)
                {
                    _openSet = new NativeHeap<AStarTopLevelNode>(10, Allocator.Temp);
                }
                
                if (!_closedSet.IsCreated)
                {
                    _closedSet = new NativeParallelHashMap<int, AStarTopLevelNode>(10, Allocator.Temp);
                }
                
                // The converter's data is read once per batch, because every citizen goes to the
                // same building.
                var converterBuildingBase = _buildingBaseDataRO[_converterEntity];
                var converterTranslation = _translationDataRO[_converterEntity];
                var entities = batchInChunk.GetNativeArray(_entityHandleRO);
                var translations = batchInChunk.GetNativeArray(_translationHandleRO);
                var undeadCitizens = batchInChunk.GetNativeArray(_undeadCitizenHandleRO);
                var agentStatuses = batchInChunk.GetNativeArray(_agentStatusHandleRW);
                var agentTargets = batchInChunk.GetNativeArray(_agentTargetHandleRW);
                // Taken by reference so that each draw advances the stored generator state instead
                // of a throwaway copy.
                ref var rnd = ref _random.GetRandomRef();

                var requireGameStateUpdates = false;
                for (var i = 0; i < entities.Length; i++)
                {
                    // NativeArray elements are values, so they are copied out, modified through
                    // ref parameters and written back afterwards.
                    var agentStatus = agentStatuses[i];
                    var agentTarget = agentTargets[i];
                    // The loitering and ToInside tags are checked per chunk, because every entity
                    // in a chunk shares the same component set.
                    ProcessUndeadCitizen(entities[i], batchIndex, translations[i].Value, undeadCitizens[i], 
                        batchInChunk.Has(_undeadLoiteringHandleRO), batchInChunk.Has(_toInsideHandleRO), 
                        converterBuildingBase, 
                        converterTranslation, ref agentStatus, ref agentTarget, ref rnd, 
                        ref requireGameStateUpdates);
                    agentStatuses[i] = agentStatus;
                    agentTargets[i] = agentTarget;
                }

                if (!requireGameStateUpdates)
                {
                    return;
                }
                
                // Sort key batchIndex keeps these update requests deterministic among the parallel
                // batches.
                _gameStateArchetypesStorageRO.UpdateGameState(batchIndex, _changeBufferParallel,
                    GameStateUpdateTaskType.Resources);
                _gameStateArchetypesStorageRO.UpdateGameState(batchIndex, _changeBufferParallel,
                    GameStateUpdateTaskType.Population);
                _gameStateArchetypesStorageRO.UpdateGameState(batchIndex, _changeBufferParallel,
                    GameStateUpdateTaskType.Units);
            }
            
            /// <summary>
            /// Gives up on a citizen, with no commands recorded, in any of these cases: it is
            /// already switching fight state, it is outside the friendly areas, no destination
            /// exists, it is already at this converter and assigned to it, or no free position is
            /// found.
            /// </summary>
            private void ProcessUndeadCitizen(
                Entity e,
                int batchIndex,
                float3 position, 
                UndeadCitizen undeadCitizen, 
                bool hasLoitering,
                bool hasToInside,
                
                BuildingBase converterBuildingBase,
                Translation converterTranslation,
                
                ref Navigation.AgentStatus agentStatus,
                ref Navigation.AgentTarget agentTarget,
                ref Random rnd,
                ref bool requireGameStateUpdates)
            {
                // A citizen whose fight state is already being switched this update is left
                // untouched.
                if (_unitFightStateAccessorRW.StateSwitchInProgress(e))
                {
                    return;
                }
                
                var areaId = _globalMapFriendly.GetAreaIdByPosition(position.xz);
                // An area id of -1 means the citizen is not in any friendly map area, so no free
                // position can be searched for it.
                if (areaId == -1)
                {
                    return;
                }
                
                if (!GetClosestPoint(position.xz, converterBuildingBase, ref rnd, out var targetPosition))
                {
                    return;
                }

                // True within 0.5 units of the target. For example, target (10,10) and position
                // (10.3,10.3) give 0.09+0.09 = 0.18 ≤ 0.25, so the citizen counts as inside.
                var alreadyInside = math.lengthsq(targetPosition - position.xz) <= 0.25f;
                // Only a citizen already marked ToInside for this same converter and standing at
                // the target is skipped. Every other citizen gets a fresh order, even under the
                // to-base command.
                if (hasToInside && (undeadCitizen.converterReference == _converterEntity) && alreadyInside)
                {
                    return;
                }

                // Replaces the target with the first free position in the citizen's own area; if
                // none is found, the citizen gets no order at all.
                if (!_globalMapFriendly.GetFirstFreePosition(targetPosition, out targetPosition, areaId,
                    default))
                {
                    return;
                }

                if (_withConvert)
                {
                    // The new UndeadCitizen value carries only the converter reference; together
                    // with ToInside it places the citizen into the to-convert query.
                    _changeBufferParallel.AddComponent(batchIndex, e, new UndeadCitizen {
                        converterReference = _converterEntity
                    });
                    _changeBufferParallel.AddComponent(batchIndex, e, new ToInside());
                }
                
                if (hasLoitering)
                {
                    // Loitering is removed only when the chunk has it, so no removal command is
                    // recorded for citizens that never had it.
                    _changeBufferParallel.RemoveComponent<UndeadLoitering>(batchIndex, e);
                }
                
                // Force-move together with InDefend.Null puts the citizen in forced travel rather
                // than holding a defend point.
                _changeBufferParallel.AddComponent<InForceMove>(batchIndex, e);
                _changeBufferParallel.AddComponent(batchIndex, e, InDefend.Null);
                // Overwrites both navigation components with a forced request toward the chosen
                // free position.
                _navigationUtility.ForceRequest(targetPosition, out agentTarget, out agentStatus);

                // The begin/end bracket keeps only the defend and force-move states. It clears
                // casting, fighting, patrol, attack-move, targets and the command queue so that
                // none of them competes with the move.
                var unitFightState = _unitFightStateAccessorRW.BeginStateSwitch(e);
                unitFightState.AddState(UnitFightStates.InDefend | UnitFightStates.InForceMove);
                unitFightState.RemoveState(UnitFightStates.InCast | UnitFightStates.InFight | 
                                           UnitFightStates.InPatrol | 
                                           UnitFightStates.InForceCast |
                                           UnitFightStates.InForceAttack | 
                                           UnitFightStates.InAttackPoint | UnitFightStates.InAttackInMove | 
                                           UnitFightStates.WithCastTarget | UnitFightStates.WithFightTarget | 
                                           UnitFightStates.WithCommandQueue);
                _unitFightStateAccessorRW.EndStateSwitch(e, ref unitFightState, false);
                
                // Setting this flag makes the batch request its game-state updates once after the
                // loop.
                requireGameStateUpdates = true;
            }

            /// <summary>
            /// Returns false only when the building has no usable edge from the citizen's area.
            /// Otherwise it first tries a point just outside the building that is reachable in a
            /// straight line. Failing that, it uses a random usable edge, replaced by an edge that
            /// the region search reports as found.
            /// </summary>
            private bool GetClosestPoint(float2 startPoint, BuildingBase buildingBase, 
                ref Random rnd, out float2 point)
            {
                point = float2.zero;
                var bw = buildingBase.currentMapWorldBounds;
                var startAreaId = _globalMapFriendly.GetAreaIdByPosition(startPoint);

                // A bool4 mask of the building sides usable from startAreaId, with a world
                // position and a region id for each side.
                var buildingEdgePoints = _globalMapFriendly.GetBuildingEdgePoints(bw, out var edgePointWorldPositions, 
                    out var edgePointRegionIds, out var toTargetRegionId, startAreaId);

                if (!math.any(buildingEdgePoints))
                {
                    return false;
                }
                
                // The closest point on the building bounds grown by 0.25 on each side. For
                // example, bounds (10,20)-(14,24) and start (5,22) give (9.75,22).
                var quitePosition = UtilityMethods.ClosestPointOnRect((float2)bw.xy - 0.25f, (float2)bw.zw + 0.25f,
                    startPoint);

                // If a straight grid traversal from the citizen to that point is free, no region
                // search is needed.
                if (_globalMapFriendly.GridTraversalFree(startPoint, quitePosition))
                {
                    point = quitePosition;
                    return true;
                }
                
                // This random choice is the result unless a later region search reports success.
                point = edgePointWorldPositions.GetRandomByBoolMask(buildingEdgePoints, ref rnd);
                var currentUndeadRegionId = _globalMapFriendly.GetRegionIdByPosition(startPoint);
                // minCost is shared across all four sides, so each FindRegionsPath call sees the
                // best cost reached by earlier sides.
                var minCost = int.MaxValue;

                for (var i = 0; i < 4; i++)
                {
                    // The scratch sets are cleared before the mask check, so every side starts its
                    // search from empty sets.
                    _openSet.Clear();
                    _closedSet.Clear();
                    
                    if (!buildingEdgePoints[i])
                    {
                        continue;
                    }
                    
                    var neighbourRegionId = edgePointRegionIds[i];
                    // Searches from the citizen's region to the region on this side of the
                    // building; the search uses the shared open and closed sets and updates
                    // minCost by reference.
                    UtilityMethods.FindRegionsPath(ref minCost, _globalMapFriendly.Regions, _globalMapFriendly.Links, 
                        _closedSet, _openSet, currentUndeadRegionId, neighbourRegionId, out var requestFound);
                    if (requestFound)
                    {
                        // Any side whose search reports found overwrites the point, so the last
                        // such side in order 0 to 3 wins.
                        point = edgePointWorldPositions[i];
                    }
                }

                // Still returns true when no search succeeded; the point then stays on the random
                // usable edge.
                return true;
            }
        }
        
        /// <summary>
        /// Cancels the conversion for citizens that carry ToInside, up to the limit in the cancel
        /// command's parameter. Each cancelled citizen stops moving, holds a defend point at its
        /// current position, drops its combat states and ToInside, and plays an action voice line.
        /// IJobEntityBatchWithIndex supplies each batch's first index in the query, which is used
        /// to apply the limit.
        /// </summary>
        [BurstCompile]
        internal struct UndeadCitizenCancelConvertJob : IJobEntityBatchWithIndex
        {
            // rw components
            private ComponentTypeHandle<MmAnimationPropertyType> _mmAnimationPropertyTypeHandleRW;
            private ComponentTypeHandle<MmAnimationPropertyTime> _mmAnimationPropertyTimeHandleRW;
            private ComponentTypeHandle<Navigation.AgentStatus> _agentStatusHandleRW;
            private ComponentTypeHandle<Navigation.AgentTarget> _agentTargetHandleRW;
            private ComponentTypeHandle<MoveHeading> _moveHeadingHandleRW;
            
            // ro components
            [ReadOnly] private EntityTypeHandle _entityHandleRO;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;
            /// <summary>
            /// Looked up only for the cancel command entity, whose parameter is the cancel limit.
            /// </summary>
            [ReadOnly] private ComponentDataFromEntity<CommandParameterData> _commandParameterDataRO;
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorageRO;
            [ReadOnly] private Entity _cancelConvertCommandEntity;
            [ReadOnly] private Navigation _navigationUtility;
            
            // singletons
            [ReadOnly] private float _elapsedTime;
            
            [NativeDisableParallelForRestriction]
            private UnitFightState.Accessor _unitFightStateAccessorRW;
            
            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;

            /// <summary>
            /// Takes the navigation helper as an argument because the job is built from a plain
            /// SystemBase.
            /// </summary>
            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, JobHandle dependency, 
                EntityCommandBuffer.ParallelWriter changeBufferParallel, Navigation navigationUtility)
            {
                dependency = new UndeadCitizenCancelConvertJob
                {
                    // rw
                    _mmAnimationPropertyTypeHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyType>(),
                    _mmAnimationPropertyTimeHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyTime>(),
                    _agentStatusHandleRW = system.GetComponentTypeHandle<Navigation.AgentStatus>(),
                    _agentTargetHandleRW = system.GetComponentTypeHandle<Navigation.AgentTarget>(),
                    _moveHeadingHandleRW = system.GetComponentTypeHandle<MoveHeading>(),
                    // ro
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                    _commandParameterDataRO = system.GetComponentDataFromEntity<CommandParameterData>(true),
                    _gameStateArchetypesStorageRO = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _cancelConvertCommandEntity = system.GetSingletonEntity<CancelUndeadConversionCommand>(),
                    _navigationUtility = navigationUtility,
                    // singletons
                    _elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
                    _unitFightStateAccessorRW = UnitFightState.Accessor.InitializeAccessor(system),
                    
                    _changeBufferParallel = changeBufferParallel,
                }.ScheduleParallel(query, dependency);
                
                return dependency;
            }
            
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                // A limit of 0 or less cancels every citizen in the query. A positive limit N
                // cancels only the entities at query indices 0 to N-1.
                var cancelLimit = _commandParameterDataRO[_cancelConvertCommandEntity].parameter;
                // Skips the whole batch when it starts at or beyond the limit. For example, with a
                // limit of 5, a batch starting at index 5 does nothing.
                if (cancelLimit > 0 && indexOfFirstEntityInQuery >= cancelLimit)
                {
                    return;
                }
                
                var entities = batchInChunk.GetNativeArray(_entityHandleRO);
                var translations = batchInChunk.GetNativeArray(_translationHandleRO);
                var mmAnimationPropertyTypes = batchInChunk.GetNativeArray(_mmAnimationPropertyTypeHandleRW);
                var mmAnimationPropertyTimes = batchInChunk.GetNativeArray(_mmAnimationPropertyTimeHandleRW);
                var agentStatuses = batchInChunk.GetNativeArray(_agentStatusHandleRW);
                var agentTargets = batchInChunk.GetNativeArray(_agentTargetHandleRW);
                var moveHeadings = batchInChunk.GetNativeArray(_moveHeadingHandleRW);

                for (var i = 0; i < entities.Length; i++)
                {
                    // Query indices only grow within a batch, so the batch ends here. For example,
                    // with a limit of 5 and a batch starting at 3, only the entities at i=0 and
                    // i=1 (indices 3 and 4) are cancelled.
                    if (cancelLimit > 0 && indexOfFirstEntityInQuery + i >= cancelLimit)
                    {
                        return;
                    }
                    
                    var mmAnimationPropertyType = mmAnimationPropertyTypes[i];
                    var mmAnimationPropertyTime = mmAnimationPropertyTimes[i];
                    var agentStatus = agentStatuses[i];
                    var agentTarget = agentTargets[i];
                    var moveHeading = moveHeadings[i];
                    ProcessUndeadCitizen(entities[i], batchIndex, translations[i].Value.xz, ref agentTarget, 
                        ref agentStatus, ref moveHeading, ref mmAnimationPropertyType, 
                        ref mmAnimationPropertyTime);
                    mmAnimationPropertyTypes[i] = mmAnimationPropertyType;
                    mmAnimationPropertyTimes[i] = mmAnimationPropertyTime;
                    agentStatuses[i] = agentStatus;
                    agentTargets[i] = agentTarget;
                    moveHeadings[i] = moveHeading;
                }
            }

            private void ProcessUndeadCitizen(Entity e, int batchIndex, float2 position, 
                ref Navigation.AgentTarget agentTarget, ref Navigation.AgentStatus agentStatus,
                ref MoveHeading moveHeading,
                ref MmAnimationPropertyType mmAnimationPropertyType, ref MmAnimationPropertyTime mmAnimationPropertyTime)
            {
                // Citizens already mid fight-state switch are left with their conversion intact.
                if (_unitFightStateAccessorRW.StateSwitchInProgress(e))
                {
                    return;
                }
                
                var unitFightState = _unitFightStateAccessorRW.BeginStateSwitch(e);
                // The defend point is the citizen's current position, so it holds where it
                // stopped.
                var inDefend = new InDefend(position, float2.zero);
                _changeBufferParallel.AddComponent(batchIndex, e, inDefend);
                unitFightState.AddState(UnitFightStates.InDefend);

                // The animation type and its timestamp change only when the type is not already 1,
                // so an animation that is already playing keeps its original start time.
                if (mmAnimationPropertyType.Value != 1f)
                {
                    mmAnimationPropertyType.Value = 1f;
                    mmAnimationPropertyTime.Value = _elapsedTime;
                }
                
                _navigationUtility.ForceStop(out agentTarget, out agentStatus);
                // Group id 0 detaches the citizen from any move group.
                moveHeading.moveGroupId = 0;
                unitFightState.RemoveState(UnitFightStates.InCast | UnitFightStates.InFight | UnitFightStates.InPatrol | 
                                           UnitFightStates.InForceMove | UnitFightStates.InForceCast |
                                           UnitFightStates.InForceAttack | 
                                           UnitFightStates.InAttackPoint | UnitFightStates.InAttackInMove | 
                                           UnitFightStates.WithCastTarget | UnitFightStates.WithFightTarget | 
                                           UnitFightStates.WithCommandQueue);
                _unitFightStateAccessorRW.EndStateSwitch(e, ref unitFightState, false);
                // Removing ToInside takes the citizen out of the to-convert query, so the convert
                // job stops considering it once the buffer plays back.
                _changeBufferParallel.RemoveComponent<ToInside>(batchIndex, e);
                _changeBufferParallel.AddComponent(batchIndex, e, 
                    new Unit2dVoiceAudioTask{ type = Unit2dVoiceEventType.Action });
                
                // Here the three game-state updates are requested once per cancelled citizen, not
                // once per batch.
                _gameStateArchetypesStorageRO.UpdateGameState(batchIndex, _changeBufferParallel,
                    GameStateUpdateTaskType.Resources);
                _gameStateArchetypesStorageRO.UpdateGameState(batchIndex, _changeBufferParallel,
                    GameStateUpdateTaskType.Population);
                _gameStateArchetypesStorageRO.UpdateGameState(batchIndex, _changeBufferParallel,
                    GameStateUpdateTaskType.Units);
            }
        }
        
        /// <summary>
        /// For each assigned citizen standing within its converter's expanded bounds, credits the
        /// converter's configured resource amount to the tracker and updates the undead statistics.
        /// It also appends the citizen to the pending list. Citizens outside the bounds, or whose
        /// converter is invalid or disabled, are left unchanged and are checked again on the next
        /// update.
        /// </summary>
        [BurstCompile]
        internal struct UndeadCitizenConvertJob : IJobEntityBatch
        {
            // ro components
            [ReadOnly] private EntityTypeHandle _entityHandleRO;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;
            [ReadOnly] private ComponentTypeHandle<UnitSizeBase> _unitSizeBaseHandleRO;
            [ReadOnly] private ComponentTypeHandle<UndeadCitizen> _undeadCitizenHandleRO;
            [ReadOnly] private ComponentDataFromEntity<BuildingBase> _buildingBaseDataRO;
            /// <summary>
            /// Together with the BuildingBase lookup, this confirms that the referenced entity is
            /// still a converter building.
            /// </summary>
            [ReadOnly] private ComponentDataFromEntity<UndeadConverterBase> _zombieConverterBaseDataRO;
            [ReadOnly] private ComponentDataFromEntity<UndeadDisabled> _undeadDisabledBuildingDataRO;
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorageRO;
            
            
            private NativeList<ConvertedUndeadCitizenData> _toConvertUndeadCitizens;
            
            private NativeReference<ResourcesChangeTracker> _resourcesContainerRW;
            
            private EntityCommandBuffer _changeBuffer;
            /// <summary>
            /// Undead statistics taken from GameState, updated with a read-modify-write for each
            /// converted citizen.
            /// </summary>
            private NativeReference<UndeadResourcesStatisticContainer> _currentResourcesStatisticContainer;
            
            public static JobHandle Schedule(SystemBase system, EntityQuery query, JobHandle dependency, 
                EntityCommandBuffer changeBuffer, NativeReference<ResourcesChangeTracker> resourcesContainer, 
                NativeList<ConvertedUndeadCitizenData> toConvertUndeadCitizens)
            {
                dependency = new UndeadCitizenConvertJob
                {
                    //ro
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                    _unitSizeBaseHandleRO = system.GetComponentTypeHandle<UnitSizeBase>(true),
                    _undeadCitizenHandleRO = system.GetComponentTypeHandle<UndeadCitizen>(true),
                    _buildingBaseDataRO = system.GetComponentDataFromEntity<BuildingBase>(true),
                    _zombieConverterBaseDataRO = system.GetComponentDataFromEntity<UndeadConverterBase>(true),
                    _undeadDisabledBuildingDataRO = system.GetComponentDataFromEntity<UndeadDisabled>(true),
                    _gameStateArchetypesStorageRO = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _currentResourcesStatisticContainer = GameState.CurrentUndeadResourcesStatisticRef,
                    
                    _toConvertUndeadCitizens = toConvertUndeadCitizens,
                    _resourcesContainerRW = resourcesContainer,
                    
                    _changeBuffer = changeBuffer
                }.Schedule(query, dependency);
                
                return dependency;
            }
            
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var entities = batchInChunk.GetNativeArray(_entityHandleRO);
                var translations = batchInChunk.GetNativeArray(_translationHandleRO);
                var unitSizeBases = batchInChunk.GetNativeArray(_unitSizeBaseHandleRO);
                var undeadCitizens = batchInChunk.GetNativeArray(_undeadCitizenHandleRO);

                for (var i = 0; i < entities.Length; i++)
                {
                    // The radius is read from the unit size blob and widens the converter's
                    // acceptance area.
                    ProcessUndeadCitizen(entities[i], unitSizeBases[i].value.Value.radius, 
                        undeadCitizens[i].converterReference, translations[i].Value.xz);
                }
            }
            
            private void ProcessUndeadCitizen(Entity e, float selfRadius, Entity targetConverter, 
                float2 position)
            {
                // A citizen whose converter entity has lost its building or converter data, or has
                // been disabled, is skipped and keeps waiting.
                if (!_buildingBaseDataRO.HasComponent(targetConverter) ||
                    !_zombieConverterBaseDataRO.HasComponent(targetConverter) ||
                    _undeadDisabledBuildingDataRO.HasComponent(targetConverter))
                {
                    return;
                }

                var converterBuildingBounds = _buildingBaseDataRO[targetConverter].currentMapWorldBounds;
                
                // The bounds are grown by max(radius,1)+0.6 on each side. For example, bounds
                // (10,20)-(14,24) with radius 0.5 give a margin of 1.6, so x must lie in
                // [8.4,15.6) and y in [18.4,25.6).
                var converterBounds = (float2)converterBuildingBounds.xy - math.max(selfRadius, 1f) - 0.6f;
                var converterWorldBoundX = (float2)converterBuildingBounds.zw + math.max(selfRadius, 1f) + 0.6f;
                // The range is half-open: positions exactly on the grown maximum edge are
                // rejected.
                if (position.x < converterBounds.x || position.y < converterBounds.y || 
                    position.x >= converterWorldBoundX.x || position.y >= converterWorldBoundX.y)
                {
                    return;
                }
                
                var converterBase = _zombieConverterBaseDataRO[targetConverter];
                
                // A NativeReference value is a struct, so it is copied, modified and stored back.
                var temp = _resourcesContainerRW.Value;
                // Adds the converter's configured count to its configured resource type, whatever
                // that type is.
                temp.AddCurrentByType(converterBase.value.Value.type, converterBase.value.Value.count);
                _resourcesContainerRW.Value = temp;

                // Statistics change only for a positive count; a citizen whose converter yields
                // zero or less is still queued for post-processing.
                if (converterBase.value.Value.count > 0)
                {
                    var tempStats = _currentResourcesStatisticContainer.Value;
                    tempStats.bones += converterBase.value.Value.count;
                    tempStats.zombieToBones++;
                    _currentResourcesStatisticContainer.Value = tempStats;
                }
                
                // The expected count recorded here is later subtracted from the granted bones in
                // the post-process job.
                _toConvertUndeadCitizens.Add(new ConvertedUndeadCitizenData
                {
                    undeadCitizen = e,
                    expectedBonesCount = converterBase.value.Value.count
                });
                
                // Recorded on the non-parallel buffer, once per converted citizen.
                _gameStateArchetypesStorageRO.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Population);
                _gameStateArchetypesStorageRO.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Resources);
                _gameStateArchetypesStorageRO.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Units);
            }
        }
        
        /// <summary>
        /// Finishes a conversion update on a single thread. If citizens are pending and bones were
        /// granted, it marks and destroys citizens until the granted amount is used up, optionally
        /// emits the mission trigger, and requests a units update. It always clears the pending
        /// list and the result afterwards.
        /// </summary>
        [BurstCompile]
        private struct UndeadCitizenConvertPostProcessJob : IJob
        {
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorageRO;
            
            /// <summary>
            /// Written through the lookup to flag citizens before their destruction is recorded.
            /// </summary>
            private ComponentDataFromEntity<UndeadCitizen> _undeadCitizenDataRW;
            
            private NativeList<ConvertedUndeadCitizenData> _toConvertUndeadCitizens;
            private NativeReference<ResourceChangeResult> _resourcesChangeResult;
            
            private EntityCommandBuffer _destroyBuffer;
            private EntityCommandBuffer _changeBuffer;

            /// <summary>
            /// Copied from the system's _needTriggerCheck when the job is scheduled.
            /// </summary>
            private bool _needTrigger;
            
            public static JobHandle Schedule(UndeadCitizensConvertSystem system, JobHandle dependency, 
                EntityCommandBuffer destroyBuffer, EntityCommandBuffer changeBuffer)
            {
                return new UndeadCitizenConvertPostProcessJob
                {
                    _gameStateArchetypesStorageRO = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _undeadCitizenDataRW = system.GetComponentDataFromEntity<UndeadCitizen>(),
                    
                    _toConvertUndeadCitizens = system._toConvertUndeadCitizens,
                    _resourcesChangeResult = system._resourcesChangeResult,
                    _destroyBuffer = destroyBuffer,
                    _changeBuffer = changeBuffer,
                    _needTrigger = system._needTriggerCheck
                }.Schedule(dependency);
            }
            
            public void Execute()
            {
                // When nothing is pending or no bones were granted, no citizen is destroyed.
                // Pending citizens keep ToInside and are tested again on the next update if they
                // are still inside the bounds.
                if (_toConvertUndeadCitizens.IsEmpty || _resourcesChangeResult.Value.Bones <= 0)
                {
                    ResetData();
                    return;
                }

                var convertedCount = 0;
                ProcessConvertedUndead(ref convertedCount);
                ResetData();
                
                // The trigger command is created on a new entity and carries the number of
                // citizens destroyed in this update.
                if (_needTrigger)
                {
                    _changeBuffer.AddComponent(_changeBuffer.CreateEntity(), 
                        new PerformCustomTriggerCommand{count = convertedCount, isWin = true});
                }
                
                // Requested once per update, on top of the per-citizen requests from the convert
                // job.
                _gameStateArchetypesStorageRO.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Units);
            }
            
            private void ProcessConvertedUndead(ref int convertedCount)
            {
                // Destroys citizens in list order while the budget lasts. For example, with 5
                // bones granted and expected counts 3, 3, 3: the first leaves 2, the second leaves
                // -1 and the loop stops, so two citizens are destroyed and the third is not.
                var freePointsLeft = _resourcesChangeResult.Value.Bones;
                for (var i = 0; i < _toConvertUndeadCitizens.Length; i++)
                {
                    var convertedUndeadCitizenData = _toConvertUndeadCitizens[i];
                    // An entry with an expected count of 0 leaves the budget unchanged, so the
                    // loop moves on to the next entry.
                    freePointsLeft -= convertedUndeadCitizenData.expectedBonesCount;

                    var undeadCitizen = _undeadCitizenDataRW[convertedUndeadCitizenData.undeadCitizen];
                    // The flag is written immediately, while the destruction waits for the destroy
                    // buffer to play back, so the flag can be seen in between.
                    undeadCitizen.convertedThisFrame = true;
                    _undeadCitizenDataRW[convertedUndeadCitizenData.undeadCitizen] = undeadCitizen;
                    _destroyBuffer.DestroyEntity(convertedUndeadCitizenData.undeadCitizen);
                    convertedCount++;
                    
                    // The check comes after the destroy, so the citizen that uses up the budget is
                    // still converted.
                    if (freePointsLeft <= 0)
                    {
                        break;
                    }
                }
            }

            /// <summary>
            /// Called on every path through Execute, so each update's convert job starts with an
            /// empty list and a default result.
            /// </summary>
            private void ResetData()
            {
                _resourcesChangeResult.Value = default;
                _toConvertUndeadCitizens.Clear();
            }
        }
    }
}
