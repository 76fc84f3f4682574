/*
 * Applies a stop or hold order to the selected player units whenever a unit switch-state command
 * singleton exists. It reads the command's parameter and ignores defend orders. It then schedules
 * a parallel job over selected units that are not dead, being destroyed or enemies. That job
 * either toggles hold or stops each unit, halting navigation, clearing fight and movement flags
 * and making it defend its position. For any other non-defend order, a second job chained after
 * the first walks selected tower places and releases each occupant the same way. Both jobs share
 * one parallel command buffer and one fight-state accessor, and they wrap each unit's flag edits
 * in a begin/end state switch.
 */
using System.Runtime.CompilerServices;
using Attributes;
using Components;
using Systems.ComponentSystemGroups;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine.Scripting;
using Utility;
using static Components.Navigation;
using Components.Commands;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.SingletonComponents;
using Systems.GameStateSystems;
using static Utility.TowerPlacesUtility;
using Components.Commands.UnitCommands;
using Utility.EnumsStorage;
using Random = Unity.Mathematics.Random;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems.FightSystems
{
    /// <summary>
    /// Runs first in FightGroup and ahead of UnitCommandSystem, so the stop/hold flags are already
    /// settled when that system runs in the same frame.
    /// </summary>
    [UpdateInGroup(typeof(FightGroup), OrderFirst = true)]
    [UpdateBefore(typeof(UnitCommandSystem))]
    public class StopHoldSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Selected units that are not dead, being destroyed or enemies and already carry InHold;
        /// its count is compared with _totalSelected to decide whether a hold order toggles hold
        /// off.
        /// </summary>
        EntityQuery _withHold;
        /// <summary>
        /// Same filter as _withHold without the InHold requirement.
        /// </summary>
        EntityQuery _totalSelected;
        /// <summary>
        /// Created once in OnCreateSimulation and refreshed at the start of every update before
        /// being copied into the jobs.
        /// </summary>
        private Navigation _navigationUtility;

        /// <summary>
        /// Applies the order to each selected unit, one chunk per batch, with per-unit effects
        /// recorded into the shared parallel buffer.
        /// </summary>
        [NoAlias]
        [BurstCompile]
        internal struct Process_Stop_Hold_Job : IJobEntityBatchWithIndex
        {
            public Navigation navigationUtility;
            /// <summary>
            /// True only for a hold order; every other command that passes the defend check reaches
            /// the job with false.
            /// </summary>
            public bool isHold;
            /// <summary>
            /// Sort key for every recorded command is the unit's entity-in-query index, which keeps
            /// playback order independent of thread scheduling.
            /// </summary>
            public EntityCommandBuffer.ParallelWriter bufferParallel;
            public float elapsedTime;
            public GameStateArchetypesStorage gameStateArchetypesStorage;

            /// <summary>
            /// Written per entity through lookups, so the parallel-for restriction is lifted; the
            /// body writes only to the entity it is processing.
            /// </summary>
            [NativeDisableParallelForRestriction] public ComponentDataFromEntity<MmAnimationPropertyTime> animationTimeData;
            [NativeDisableParallelForRestriction] public ComponentDataFromEntity<MmAnimationPropertyType> animationTypeData;
            /// <summary>
            /// Computed once on the main thread before scheduling, so it is the same for every unit
            /// in the batch.
            /// </summary>
            public bool allInHold;
            [NativeDisableParallelForRestriction] public UnitFightState.Accessor unitFightStateAccessor;
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            public ComponentTypeHandle<AgentTarget> __agentTargetTypeHandle;
            public ComponentTypeHandle<AgentStatus> __agentStatusTypeHandle;
            public ComponentTypeHandle<MoveHeading> __moveHeadingTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Translation> __translationDataTypeHandle;
            [ReadOnly] public ComponentTypeHandle<UnitBase> __unitBaseDataTypeHandle;
            /// <summary>
            /// Shows components present when the job runs; an InHold added through the buffer does
            /// not appear here until the buffer plays back.
            /// </summary>
            [ReadOnly] public ComponentDataFromEntity<InHold> __Components_RawComponents_InHold_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<PickupTarget> __Components_PickupTarget_FromEntity;
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, int entityInQueryIndex, [NoAlias] ref AgentTarget agentTarget, [NoAlias] ref AgentStatus agentStatus, [NoAlias] ref MoveHeading moveHeading, [NoAlias] in Translation translationData, [NoAlias] in UnitBase unitBaseData)
            {
                // A unit already mid-switch is left untouched, and no switch is opened for it, so
                // nothing else below runs for it.
                if (unitFightStateAccessor.StateSwitchInProgress(e))
                    return; 
                
                // Flag edits made on state are handed back through EndStateSwitch, which each path
                // below calls exactly once.
                var state = unitFightStateAccessor.BeginStateSwitch(e);

                // Set only for a unit newly put into hold, the one hold case that goes on to the
                // full stop below.
                var switchedToHold = false;
                
                if (isHold)
                {
                    // Example: 3 selected and 3 with InHold gives true, so hold toggles off; with
                    // only 2 held, only the third unit is newly held and the other two just end
                    // their switch.
                    if (allInHold)
                    {
                        // Toggle off clears only the InHold flag; the unit returns early below,
                        // keeping its movement, targets and animation.
                        state.RemoveState(UnitFightStates.InHold);
                    }
                    else if (!__Components_RawComponents_InHold_FromEntity.HasComponent(e))
                    {
                        // Both the InHold and InDefend components are added through the buffer, so
                        // they appear only after playback.
                        switchedToHold = true;
                        bufferParallel.AddComponent<InHold>(entityInQueryIndex, e);
                        // Defend anchor is the unit's current horizontal position, the x and z of
                        // its translation.
                        var defend = new InDefend(translationData.Value.xz, float2.zero); 
                        bufferParallel.AddComponent(entityInQueryIndex, e, defend);
                        state.AddState(UnitFightStates.InHold | UnitFightStates.InDefend);
                    }
                }
                else
                {
                    // Stop: the unit defends the spot where it stands, using the same anchor as a
                    // new hold.
                    var defend = new InDefend(translationData.Value.xz, float2.zero);
                    bufferParallel.AddComponent(entityInQueryIndex, e, defend);
                    state.AddState(UnitFightStates.InDefend);
                }

                // Recorded for every unit that opened a switch, including toggled-off and
                // already-held units.
                gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, bufferParallel, GameStateUpdateTaskType.Units);
                // Toggled-off units and already-held units finish here without the voice event,
                // navigation stop or flag clearing below.
                if (isHold && !switchedToHold)
                {
                    unitFightStateAccessor.EndStateSwitch(e, ref state, false);
                    return;
                }

                // Reached only by stop orders and newly held units.
                bufferParallel.AddComponent(entityInQueryIndex, e, new Unit2dVoiceAudioTask()
                {
                    type = EnumsStorage.Unit2dVoiceEventType.Action
                });

                // The start time is reset only when the type changes, so an animation already of
                // this type is not restarted.
                if (animationTypeData[e].Value != 1f)
                {
                    var type = animationTypeData[e];
                    type.Value = 1f;
                    animationTypeData[e] = type;
                    
                    var time = animationTimeData[e];
                    time.Value = elapsedTime;
                    animationTimeData[e] = time;
                }
                
                // ForceStop's outputs overwrite the unit's AgentTarget and AgentStatus in chunk
                // memory through the ref parameters.
                navigationUtility.ForceStop(out agentTarget, out agentStatus);
                // Resetting the group id detaches the unit from whatever group move it was part
                // of.
                moveHeading.moveGroupId = 0;
                // Removal is recorded only when PickupTarget is present as the job runs.
                if (__Components_PickupTarget_FromEntity.HasComponent(e))
                {
                    bufferParallel.RemoveComponent<PickupTarget>(entityInQueryIndex, e);
                }
                
                // Clears combat, cast, patrol, forced, attack-point and command-queue flags,
                // leaving InDefend and, for a new hold, InHold.
                state.RemoveState(UnitFightStates.InCast | UnitFightStates.InFight | UnitFightStates.InPatrol
                    | UnitFightStates.InForceMove | UnitFightStates.InForceCast | UnitFightStates.InForceAttack
                    | UnitFightStates.InAttackPoint | UnitFightStates.InAttackInMove | UnitFightStates.WithCastTarget
                    | UnitFightStates.WithFightTarget | UnitFightStates.WithCommandQueue);

                unitFightStateAccessor.EndStateSwitch(e, ref state, false);
            }

            /// <summary>
            /// Walks one chunk; the index passed down is the chunk's first query index plus the
            /// slot, e.g. 64 + 3 = 67, so it is unique across parallel batches.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                // Raw array pointers for this chunk; the read-write arrays let the body change
                // AgentTarget, AgentStatus and MoveHeading in place by ref.
                var entities = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                var agentTargets = InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<AgentTarget>(chunk, __agentTargetTypeHandle);
                var agentStatuses = InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<AgentStatus>(chunk, __agentStatusTypeHandle);
                var moveHeadings = InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<MoveHeading>(chunk, __moveHeadingTypeHandle);
                var translations = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Translation>(chunk, __translationDataTypeHandle);
                var unitBases = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<UnitBase>(chunk, __unitBaseDataTypeHandle);
                var count = chunk.Count;
                for (int i = 0; i != count; i++)
                {
                    OriginalLambdaBody(InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(entities, i),
                        indexOfFirstEntityInQuery + i,
                        ref InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<AgentTarget>(agentTargets, i),
                        ref InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<AgentStatus>(agentStatuses, i),
                        ref InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<MoveHeading>(moveHeadings, i),
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Translation>(translations, i),
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<UnitBase>(unitBases, i));
                }
            }
        }

        /// <summary>
        /// Units the first job runs over, built in OnCreateForCompiler.
        /// </summary>
        EntityQuery Process_Stop_Hold_Query;
        /// <summary>
        /// Matches the UnitSwitchStateCommand entity whose CommandParameterData holds the order.
        /// </summary>
        EntityQuery _switchStateCommandQuery;
        /// <summary>
        /// Used to read the session's elapsed time for animation timestamps.
        /// </summary>
        EntityQuery _sessionTimeQuery;
        
        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // The update is skipped unless all three singletons exist, so the command lookup
            // during the update has an entity to find.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
            RequireSingletonForUpdate<UnitSwitchStateCommand>();
            _withHold = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] {ComponentType.ReadOnly<Selected>(), ComponentType.ReadOnly<Unit>(), ComponentType.ReadOnly<InHold>() },
                None = new ComponentType[] { ComponentType.ReadOnly<Dead>(), ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<Enemy>() }
            });
            _totalSelected = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] {ComponentType.ReadOnly<Selected>(), ComponentType.ReadOnly<Unit>() },
                None = new ComponentType[] { ComponentType.ReadOnly<Dead>(), ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<Enemy>() }
            });
            
            // Navigation helper is built here, while the queries used by the jobs are built in
            // OnCreateForCompiler.
            _navigationUtility  = Navigation.Initialize(this);
        }
        
        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // The order comes from the command entity's parameter, cast to UnitStateCommandType.
            var commandEntity = _switchStateCommandQuery.GetSingletonEntity();
            var command = (UnitStateCommandType) GetComponent<CommandParameterData>(commandEntity).parameter;
            // Defend orders return before anything is scheduled and before the navigation helper
            // is refreshed.
            if (command == UnitStateCommandType.Defend
                || command == UnitStateCommandType.DefendPriority)
                return;
            
            // Refreshed before copying, because each job receives its own copy taken after this
            // call.
            _navigationUtility.Update(this);
            var navigation = _navigationUtility;
            
            bool isHold = command == UnitStateCommandType.Hold;
            // One parallel writer is shared by both jobs, so their commands land in the same
            // buffer.
            var bufferParallel = ChangeCommandBuffer.AsParallelWriter();
            var elapsedTime = _sessionTimeQuery.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;
            var gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();
            var animationTimeData = GetComponentDataFromEntity<MmAnimationPropertyTime>();
            var animationTypeData = GetComponentDataFromEntity<MmAnimationPropertyType>();
            // Counts ignore change filters; with nothing selected both are 0, so the result is
            // true, but the job then matches no units.
            var allInHold = _withHold.CalculateEntityCountWithoutFiltering() == _totalSelected.CalculateEntityCountWithoutFiltering();
            // One accessor value is passed to both jobs, so both open and end switches through it.
            var fightUnitAccessor = UnitFightState.Accessor.InitializeAccessor(this, false);
            
            Process_Stop_Hold_Execute(navigation, isHold, bufferParallel, elapsedTime, gameStateArchetypesStorage, animationTimeData, animationTypeData, allInHold, fightUnitAccessor);

            // Hold orders never release tower occupants; only the first job runs for them.
            if (isHold)
                return;
            
            var towerPlacesUtility = PlacesROMetadataRO.Initialize(this);
            var unitToTowerData = GetComponentDataFromEntity<UnitToTower>();
            var unitSearchFilterStateData = GetComponentDataFromEntity<UnitSearchFilterState>();
            var agentTargetData = GetComponentDataFromEntity<AgentTarget>();
            var agentStatusData = GetComponentDataFromEntity<AgentStatus>();
            // Scheduled after the first job, because the first job's handle was stored in
            // Dependency.
            StopHoldSystem_LambdaJob_1_Execute(navigation, bufferParallel, elapsedTime, gameStateArchetypesStorage, animationTimeData, animationTypeData, fightUnitAccessor, towerPlacesUtility, unitToTowerData, unitSearchFilterStateData, agentTargetData, agentStatusData);
        }

        /// <summary>
        /// Stops one tower occupant and makes it defend. Navigation outputs and UnitToTower go
        /// through lookups because the unit is reached through a tower's place buffer, not the
        /// job's chunk.
        /// </summary>
        private static void ProcessUnit(Entity unit, int entityInQueryIndex, float elapsedTime,
            UnitBase unitBaseData, bool inAttackPoint, Navigation navigationUtility, 
            ref ComponentDataFromEntity<UnitToTower> unitToTowerData,
            ref ComponentDataFromEntity<UnitSearchFilterState> unitSearchFilterStateData,
            ref ComponentDataFromEntity<AgentTarget> agentTargetData,
            ref ComponentDataFromEntity<AgentStatus> agentStatusData,
            ref ComponentDataFromEntity<MmAnimationPropertyType> animationTypeData,
            ref ComponentDataFromEntity<MmAnimationPropertyTime> animationTimeData,
            ref EntityCommandBuffer.ParallelWriter bufferParallel,
            ref UnitFightState.Accessor unitFightStateAccessor)
        {
            if (unitToTowerData.HasComponent(unit))
            {
                // The removal is deferred, but the lookup is marked removed at once, so later
                // reads of that lookup in the same job see the released value before playback.
                bufferParallel.RemoveComponent<UnitToTower>(entityInQueryIndex, unit);
                unitToTowerData[unit] = UnitToTower.SetRemoved(unitToTowerData[unit]);
            }

            if (animationTypeData[unit].Value != 1f)
            {
                var type = animationTypeData[unit];
                type.Value = 1f;
                animationTypeData[unit] = type;
                    
                var time = animationTimeData[unit];
                time.Value = elapsedTime;
                animationTimeData[unit] = time;
            }
            // ForceStop writes into locals, which are then stored through the lookups.
            navigationUtility.ForceStop(out var agentTarget, out var agentStatus);
            agentTargetData[unit] = agentTarget;
            agentStatusData[unit] = agentStatus;
            
            // Uses InDefend.Null rather than the position anchor set for selected units in the
            // first job.
            bufferParallel.AddComponent(entityInQueryIndex, unit, InDefend.Null);
            // The caller has already checked that no switch is in progress for this unit.
            var state = unitFightStateAccessor.BeginStateSwitch(unit);
            state.AddState(UnitFightStates.InDefend);
            // Unlike the first job, patrol, forced-move and attack-in-move flags are left as they
            // are here.
            state.RemoveState(UnitFightStates.InCast | UnitFightStates.InFight
                | UnitFightStates.InForceCast | UnitFightStates.InForceAttack
                | UnitFightStates.InAttackPoint | UnitFightStates.WithCastTarget
                | UnitFightStates.WithFightTarget | UnitFightStates.WithCommandQueue);
            unitFightStateAccessor.EndStateSwitch(unit, ref state, false);
        }

        EntityQuery StopHoldSystem_LambdaJob_1_Query;
        
        private ComponentTypeHandle<AgentTarget> __Components_Navigation_AgentTarget_RW_ComponentTypeHandle;
        private ComponentTypeHandle<AgentStatus> __Components_Navigation_AgentStatus_RW_ComponentTypeHandle;
        private ComponentTypeHandle<MoveHeading> __Components_RawComponents_MoveHeading_RW_ComponentTypeHandle;
        private ComponentTypeHandle<Translation> __Unity_Transforms_Translation_RO_ComponentTypeHandle;
        private ComponentTypeHandle<UnitBase> __Components_UnitBase_RO_ComponentTypeHandle;
        
        /// <summary>
        /// Schedules the per-unit job over Process_Stop_Hold_Query after the current dependency.
        /// </summary>
        private void Process_Stop_Hold_Execute(Navigation navigationUtility, bool isHold, EntityCommandBuffer.ParallelWriter bufferParallel, float elapsedTime, GameStateArchetypesStorage gameStateArchetypesStorage, ComponentDataFromEntity<MmAnimationPropertyTime> animationTimeData, ComponentDataFromEntity<MmAnimationPropertyType> animationTypeData, bool allInHold, UnitFightState.Accessor unitFightStateAccessor)
        {
            // Cached handles are refreshed each update before use, so the job gets handles that
            // are valid for this frame.
            __Components_Navigation_AgentTarget_RW_ComponentTypeHandle.Update(this);
            __Components_Navigation_AgentStatus_RW_ComponentTypeHandle.Update(this);
            __Components_RawComponents_MoveHeading_RW_ComponentTypeHandle.Update(this);
            __Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);
            __Components_UnitBase_RO_ComponentTypeHandle.Update(this);
            var processStopHoldJob = new Process_Stop_Hold_Job()
            {
                navigationUtility = navigationUtility,
                isHold = isHold,
                bufferParallel = bufferParallel,
                elapsedTime = elapsedTime,
                gameStateArchetypesStorage = gameStateArchetypesStorage,
                animationTimeData = animationTimeData,
                animationTypeData = animationTypeData,
                allInHold = allInHold,
                unitFightStateAccessor = unitFightStateAccessor,
                __eTypeHandle = GetEntityTypeHandle(),
                __agentTargetTypeHandle = __Components_Navigation_AgentTarget_RW_ComponentTypeHandle,
                __agentStatusTypeHandle = __Components_Navigation_AgentStatus_RW_ComponentTypeHandle,
                __moveHeadingTypeHandle = __Components_RawComponents_MoveHeading_RW_ComponentTypeHandle,
                __translationDataTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle,
                __unitBaseDataTypeHandle = __Components_UnitBase_RO_ComponentTypeHandle,
                __Components_RawComponents_InHold_FromEntity = GetComponentDataFromEntity<InHold>(true),
                __Components_PickupTarget_FromEntity = GetComponentDataFromEntity<PickupTarget>(true),
            }.ScheduleParallel(Process_Stop_Hold_Query, base.Dependency);
            // Storing the handle makes the tower job and later systems wait for this job.
            base.Dependency = processStopHoldJob;
        }

        /// <summary>
        /// Schedules the tower-release job with the same buffer, accessor and animation lookups the
        /// first job used.
        /// </summary>
        private void StopHoldSystem_LambdaJob_1_Execute(Navigation navigationUtility, EntityCommandBuffer.ParallelWriter bufferParallel, float elapsedTime, GameStateArchetypesStorage gameStateArchetypesStorage, ComponentDataFromEntity<MmAnimationPropertyTime> animationTimeData, ComponentDataFromEntity<MmAnimationPropertyType> animationTypeData, UnitFightState.Accessor unitFightStateAccessor, PlacesROMetadataRO towerPlacesUtility, ComponentDataFromEntity<UnitToTower> unitToTowerData, ComponentDataFromEntity<UnitSearchFilterState> unitSearchFilterStateData, ComponentDataFromEntity<AgentTarget> agentTargetData, ComponentDataFromEntity<AgentStatus> agentStatusData)
        {
            var releaseTowerUnitsJob = new StopHoldSystem_LambdaJob_1_Job()
            {
                navigationUtility = navigationUtility,
                bufferParallel = bufferParallel,
                elapsedTime = elapsedTime,
                gameStateArchetypesStorage = gameStateArchetypesStorage,
                animationTimeData = animationTimeData,
                animationTypeData = animationTypeData,
                unitFightStateAccessor = unitFightStateAccessor,
                towerPlacesUtility = towerPlacesUtility,
                unitToTowerData = unitToTowerData,
                unitSearchFilterStateData = unitSearchFilterStateData,
                agentTargetData = agentTargetData,
                agentStatusData = agentStatusData,
                __eTypeHandle = GetEntityTypeHandle(),
                __Components_UnitBase_FromEntity = GetComponentDataFromEntity<UnitBase>(true),
                __Components_RawComponents_InAttackPoint_FromEntity = GetComponentDataFromEntity<InAttackPoint>(true),
            }.ScheduleParallel(StopHoldSystem_LambdaJob_1_Query, base.Dependency);
            // Chains the tower job into the system's dependency so later work waits for it.
            base.Dependency = releaseTowerUnitsJob;
        }
        
        /// <summary>
        /// Runs over selected tower places and stops every unit found in their place buffers.
        /// </summary>
        [NoAlias]
        [BurstCompile]
        internal struct StopHoldSystem_LambdaJob_1_Job : IJobEntityBatchWithIndex
        {
            public Navigation navigationUtility;
            public EntityCommandBuffer.ParallelWriter bufferParallel;
            public float elapsedTime;
            public GameStateArchetypesStorage gameStateArchetypesStorage;
            [NativeDisableParallelForRestriction] public ComponentDataFromEntity<MmAnimationPropertyTime> animationTimeData;
            [NativeDisableParallelForRestriction] public ComponentDataFromEntity<MmAnimationPropertyType> animationTypeData;
            public UnitFightState.Accessor unitFightStateAccessor;
            [ReadOnly] public PlacesROMetadataRO towerPlacesUtility;
            /// <summary>
            /// Written per occupant through lookups, so the parallel-for restriction is lifted for
            /// these fields.
            /// </summary>
            [NativeDisableParallelForRestriction] public ComponentDataFromEntity<UnitToTower> unitToTowerData;
            [NativeDisableParallelForRestriction] public ComponentDataFromEntity<UnitSearchFilterState> unitSearchFilterStateData;
            [NativeDisableParallelForRestriction] public ComponentDataFromEntity<AgentTarget> agentTargetData;
            [NativeDisableParallelForRestriction] public ComponentDataFromEntity<AgentStatus> agentStatusData;
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentDataFromEntity<UnitBase> __Components_UnitBase_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<InAttackPoint> __Components_RawComponents_InAttackPoint_FromEntity;
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, int entityInQueryIndex)
            {
                // Towers with no places are skipped entirely, without the Buildings game-state
                // update.
                if (towerPlacesUtility.IsEmpty(e))
                    return;
                    
                // Recorded once per tower that has places, before its occupants are walked.
                gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, bufferParallel, GameStateUpdateTaskType.Buildings);
                var occupiedPlaces = towerPlacesUtility.GetReadablePlacesBuffer(e);
                for (int i = 0; i < occupiedPlaces.Length; i++)
                {
                    // Empty slots hold Entity.Null; occupants already mid-switch are skipped, as
                    // in the first job.
                    if (occupiedPlaces[i].Unit != Entity.Null
                        && !unitFightStateAccessor.StateSwitchInProgress(occupiedPlaces[i].Unit))
                    {
                        // Indexing the UnitBase lookup requires each occupant to have UnitBase.
                        ProcessUnit(occupiedPlaces[i].Unit, entityInQueryIndex, elapsedTime,
                            __Components_UnitBase_FromEntity[occupiedPlaces[i].Unit],
                            __Components_RawComponents_InAttackPoint_FromEntity.HasComponent(occupiedPlaces[i].Unit),
                            navigationUtility,
                            ref unitToTowerData, 
                            ref unitSearchFilterStateData,
                            ref agentTargetData,
                            ref agentStatusData,
                            ref animationTypeData,
                            ref animationTimeData,
                            ref bufferParallel,
                            ref unitFightStateAccessor);
                    }
                }
            }

            /// <summary>
            /// No component arrays are read here; each tower entity and its query index are the
            /// only per-entity inputs.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var entities = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                var count = chunk.Count;
                for (int i = 0; i != count; i++)
                {
                    OriginalLambdaBody(InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(entities, i),
                        indexOfFirstEntityInQuery + i);
                }
            }
        }
        
        /// <summary>
        /// Builds the job queries, the command and session-time queries, and the cached type
        /// handles that the update refreshes.
        /// </summary>
        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();
            // Read-write access to AgentTarget, AgentStatus and MoveHeading matches the read-write
            // handles the first job writes through.
            Process_Stop_Hold_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<UnitBase>(), ComponentType.ReadOnly<Selected>(), ComponentType.ReadOnly<Unit>(), ComponentType.ReadWrite<AgentTarget>(), ComponentType.ReadWrite<AgentStatus>(), ComponentType.ReadWrite<MoveHeading>() },
                Any = new ComponentType[]{  },
                None = new ComponentType[] { ComponentType.ReadOnly<Dead>(), ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<Enemy>() },
                Options = EntityQueryOptions.Default,
            });
            // Excludes towers that are being destroyed, have a destroy request or are still in
            // construction.
            StopHoldSystem_LambdaJob_1_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<Selected>(), ComponentType.ReadOnly<TowerPlace>() },
                Any = new ComponentType[]{  },
                None = new ComponentType[] { ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<BuildingDestroyRequest>(), ComponentType.ReadOnly<InConstruction>() },
                Options = EntityQueryOptions.Default,
            });
            _switchStateCommandQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<UnitSwitchStateCommand>() },
                Any = new ComponentType[]{  },
                None = new ComponentType[]{  },
                Options = EntityQueryOptions.Default,
            });
            _sessionTimeQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<CurrentSessionTimeSingleton>() },
                Any = new ComponentType[]{  },
                None = new ComponentType[]{  },
                Options = EntityQueryOptions.Default,
            });
            // false gives read-write handles and true read-only ones, matching the job's ReadOnly
            // fields.
            __Components_Navigation_AgentTarget_RW_ComponentTypeHandle = GetComponentTypeHandle<AgentTarget>(false);
            __Components_Navigation_AgentStatus_RW_ComponentTypeHandle = GetComponentTypeHandle<AgentStatus>(false);
            __Components_RawComponents_MoveHeading_RW_ComponentTypeHandle = GetComponentTypeHandle<MoveHeading>(false);
            __Unity_Transforms_Translation_RO_ComponentTypeHandle = GetComponentTypeHandle<Translation>(true);
            __Components_UnitBase_RO_ComponentTypeHandle = GetComponentTypeHandle<UnitBase>(true);
        }
    }
}
