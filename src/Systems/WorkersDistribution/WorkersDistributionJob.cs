/*
 * Assigns citizens to worker-place buildings and takes them off again, batch by batch. Execute
 * hands each building to ProcessWorkerPlace, which compares the length of its WorkerPlace buffer
 * with WorkersEmployment.currentLimit. When the buffer is short, AddWorkers hires from the shared
 * FreeCitizensList in _data, walking down it with one of two index cursors. When the buffer is
 * long, MarkRemoveWorkers fires the surplus and stamps each fired citizen with a hiring delay. The
 * free list and both cursors are NativeReference/list state that changes as each building is
 * handled, so buildings processed earlier get first pick; every entity change goes through the
 * command buffer.
 */
using System;
using System.Collections.Generic;
using Components;
using Components.RawComponents;
using Systems.GameStateSystems;
using Systems.IndicatorsSystems;
using Systems.WorkersDeliverySystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UI.HelpersStorage;
using Utility;
using Utility.EntityCommands;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using Object = System.Object;

namespace Systems.WorkersDistribution
{
    [BurstCompile]
    public struct WorkersDistributionJob<TWorkerType> : IJobEntityBatch where TWorkerType : struct, IComponentData, IWorkerType
    {
        /// <summary>
        /// Holds the component handles, lookups, the shared free-citizen list with its two cursors,
        /// the command buffer and the time values that every method here reads or changes.
        /// </summary>
        private WorkersDistributionJobData _data;
        [ReadOnly] private BuildingProcessVisualsUtility _buildingProcessVisualsUtility;
        [ReadOnly] private CitizensViewUtility _viewUtility;
        /// <summary>
        /// The citizen role this job instance hires for. It picks the query to run over, the view
        /// the hired citizen switches to, and whether builder radius indicators are triggered.
        /// </summary>
        [ReadOnly] private CitizenType _type;
        [ReadOnly] private Components.Navigation _navigationUtility;

        public static JobHandle Schedule(JobHandle dependency, CitizenType type,
            in Dictionary<CitizenType, EntityQuery> workerPlaceQueries, in CitizensViewUtility viewUtility,
            in WorkersDistributionJobData data, in BuildingProcessVisualsUtility buildingProcessVisualsUtility,
            Components.Navigation navigationUtility)
        {
            // Runs over the worker-place query stored for this role. Dictionary indexing throws
            // KeyNotFoundException if no query was registered for the type.
            return new WorkersDistributionJob<TWorkerType>
            {
                _data = data, _buildingProcessVisualsUtility = buildingProcessVisualsUtility,
                _viewUtility = viewUtility,
                _type = type, _navigationUtility = navigationUtility
            }.Schedule(workerPlaceQueries[type], dependency);
        }

        public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
        {
            var entities = batchInChunk.GetNativeArray(_data.EntityHandleRO);
            var workersEmployments = batchInChunk.GetNativeArray(_data.WorkersEmploymentHandleRO);
            var buildingBases = batchInChunk.GetNativeArray(_data.BuildingBaseHandleRO);
            // Holds no elements when the chunk lacks IndicatorReference; in that case a default
            // IndicatorReference is passed below.
            var indicatorReferences = batchInChunk.GetNativeArray(_data.IndicatorReferenceHandleRO);
            var workerPlaceBuffers = batchInChunk.GetBufferAccessor(_data.WorkerPlaceBufferHandle);
            // These flags apply to every entity in the chunk, so each is tested once per batch
            // rather than once per entity.
            var isInBuildChunk = batchInChunk.Has(_data.InBuildHandleRO);
            var isSelectedChunk = batchInChunk.Has(_data.SelectedHandleRO);
            var isHospitalChunk = batchInChunk.Has(_data.HospitalBaseHandleRO);
            var changeBufferCommands = new CommandBufferCommands(_data.CommandBuffer);
            for (int i = 0; i < entities.Length; i++)
            {
                ProcessWorkerPlace(entities[i], workersEmployments[i], buildingBases[i],
                    workerPlaceBuffers[i], isInBuildChunk, isSelectedChunk, isHospitalChunk,
                    changeBufferCommands);
                ProcessSarangaRitualPauseIndicatorCleanup(entities[i], changeBufferCommands,
                    indicatorReferences.Length > 0 ? indicatorReferences[i] : new IndicatorReference());
            }
        }

        private void ProcessWorkerPlace(Entity workerPlaceEntity, WorkersEmployment workersEmployment,
            BuildingBase buildingBase, DynamicBuffer<WorkerPlace> workerPlace, bool isInBuild, bool isSelected,
            bool isHospital, CommandBufferCommands changeBufferCommands)
        {
            int workersBefore = workerPlace.Length;
            int values = workersEmployment.currentLimit;
            // Hiring and firing are exclusive. A building that is under its limit returns after
            // hiring and is never checked for surplus in the same pass.
            if (workersBefore < values)
            {
                if (AddWorkers(workerPlaceEntity, buildingBase, workersEmployment, workerPlace, isInBuild, isSelected))
                {
                    ProcessBuildingPausedIndicator(workerPlaceEntity,
                        workersBefore, workerPlace.Length, changeBufferCommands);
                    _data.CommandBuffer.AddComponent<BuildingAffectorCalculateTask>(workerPlaceEntity);
                    // The overlay refresh is requested only for a selected hospital that actually
                    // gained a worker.
                    UpdateOverlay(isSelected && isHospital);
                }

                return;
            }

            if (workersBefore > values)
            {
                MarkRemoveWorkers(workersEmployment, workerPlace);
            }
        }

        void UpdateOverlay(bool needCheck)
        {
            if (!needCheck) return;
           _data.GameStateArchetypesStorage.UpdateGameState(_data.CommandBuffer, GameStateUpdateTaskType.Overlay);
        }

        private void ProcessSarangaRitualPauseIndicatorCleanup(Entity workerPlaceEntity,
            CommandBufferCommands changeBufferCommands, IndicatorReference indicatorReference)
        {
            // While the current disaster is SarangaRituals the pause indicator is left alone. At
            // any other time it is removed if the building still shows it.
            if (_data.CurrentDisasterSingletonEntity != Entity.Null &&
                _data.CurrentDisasterSingletonDataRO[_data.CurrentDisasterSingletonEntity].type == ScriptableObjectDefinitions.DisasterType.SarangaRituals)
                return;
            
            if (!IndicatorsUtility.HasIndicatorBuilding(IndicatorType.SarangaRitualPause, indicatorReference,
                    _data.LinkedEntityGroupBufferRO,
                    _data.IndicatorViewTypeDataRO))
                return;
            IndicatorsUtility.RemoveIndicator(changeBufferCommands, IndicatorType.SarangaRitualPause,
                workerPlaceEntity);
            IndicatorsUtility.RemoveUiIndicator(changeBufferCommands, UIIndicatorType.SarangaRitualPause, workerPlaceEntity);
        }

        private void ProcessBuildingPausedIndicator(Entity workerPlaceEntity, int workersBefore, int workersAfter,
            CommandBufferCommands changeBufferCommands)
        {
            // Acts only on the change from empty to staffed. For example, before 0 and after 2
            // clears the Paused indicators. Before 1 and after 3, or before 0 and after 0, returns
            // without doing anything.
            if (workersBefore == workersAfter || workersBefore != 0)
            {
                return;
            }

            IndicatorsUtility.RemoveIndicator(changeBufferCommands, IndicatorType.Paused, workerPlaceEntity);
            IndicatorsUtility.RemoveUiIndicator(changeBufferCommands, UIIndicatorType.Paused, workerPlaceEntity);
            _buildingProcessVisualsUtility.Enable(workerPlaceEntity, _data.CommandBuffer, false);

            if (_type == CitizenType.Builder)
            {
                // The trigger is a new standalone entity that carries only the tag component, not
                // a component added to the building.
                _data.CommandBuffer.AddComponent<TriggerRadiusIndicatorBuilders>(_data.CommandBuffer.CreateEntity());
            }
        }

        private bool AddWorkers(Entity workerPlaceEntity, BuildingBase buildingBase,
            WorkersEmployment workersEmployment,
            DynamicBuffer<WorkerPlace> workerPlace, bool isInBuild, bool isSelected)
        {
            // Buildings under construction read the cursor that ignores hiring delays. All other
            // buildings use the delay-aware cursor and skip citizens whose delay has not run out.
            NativeReference<int> lastFreeCitizenIndex = isInBuild
                ? _data.LastFreeCitizenIndex
                : _data.LastFreeCitizenWithDelayIndex;
            // This is the other cursor. It is pulled back below when it points at the same slot
            // as the active cursor or past the end of the shrunken list, so after the removal it
            // still points inside the shrunken list.
            NativeReference<int> lastFreeCitizenCollectableIndex = !isInBuild
                ? _data.LastFreeCitizenIndex
                : _data.LastFreeCitizenWithDelayIndex;
            // Capped by the free-list length. With limit 5, 2 current workers and 10 free
            // citizens, 3 are requested; with only 1 free citizen, 1 is requested.
            int newItemsToAdd = math.clamp(workersEmployment.currentLimit - workerPlace.Length, 0,
                _data.FreeCitizensList.Length);
            bool wasWorkerAdded = false;
            // The cursor moves from high indices to low. It keeps its position after the call, so
            // the next building carries on where this one stopped.
            while (newItemsToAdd > 0 && lastFreeCitizenIndex.Value >= 0)
            {
                Entity freeCitizen = _data.FreeCitizensList[lastFreeCitizenIndex.Value];
                int mapAreaId = _data.GlobalMapRO.GetAreaIdByPosition(_data.TranslationComponentDataRO[freeCitizen]
                    .Value.xz);
                // A citizen still in delay is passed over but stays in the list. Example:
                // allowedTime 105 at elapsed 104 is skipped; at elapsed 105 it can be hired.
                if (!isInBuild && _data.WorkerDistributionDelayDataRO[freeCitizen].allowedTime >
                    _data.ElapsedTime)
                {
                    lastFreeCitizenIndex.Value -= 1;
                    if (lastFreeCitizenIndex.Value >= _data.FreeCitizensList.Length)
                        break;
                    if (lastFreeCitizenIndex.Value < 0)
                        break;
                    continue;
                }

                // These three game-state updates are requested again for every hired citizen, not
                // once per building.
                _data.GameStateArchetypesStorage.UpdateGameState(_data.CommandBuffer, GameStateUpdateTaskType.Resources);
                _data.GameStateArchetypesStorage.UpdateGameState(_data.CommandBuffer, GameStateUpdateTaskType.Population);
                _data.GameStateArchetypesStorage.UpdateGameState(_data.CommandBuffer, GameStateUpdateTaskType.Buildings);


                wasWorkerAdded = true;
                workerPlace.Add(new WorkerPlace()
                {
                    Worker = freeCitizen
                });
                WorkersUtility.ProcessHireCitizen(_data.CommandBuffer, freeCitizen);
                // The role-specific component and the Worker link back to this building are added
                // together, so the hired citizen is tied to both its role and its workplace.
                _data.CommandBuffer.AddComponent(freeCitizen, new TWorkerType());
                _data.CommandBuffer.AddComponent(freeCitizen, new Worker
                {
                    workerBuilding = workerPlaceEntity
                });

                if (_data.InFearDataRO.HasComponent(freeCitizen))
                {
                    _data.CommandBuffer.RemoveComponent<InFear>(freeCitizen);
                }

                // Citizens hired into buildings under construction get no highlight, view switch
                // or walk order.
                if (!isInBuild)
                {
                    if (isSelected)
                        _data.HighlightUtility.Highlight(freeCitizen,
                            _data.TranslationComponentDataRO[freeCitizen].Value, _data.CommandBuffer);

                    _data.CommandBuffer.AddComponent<ViewSwitchRequest>(freeCitizen,
                        new ViewSwitchRequest(_viewUtility.GetViewReference(_type,
                                _data.CitizenComponentDataRO[freeCitizen].isMan), false));
                    // A movement target is set only if at least one building edge point is valid.
                    // The first valid one according to the mask becomes the navigation
                    // destination, and ToInside is added.
                    bool4 edgeMask = _data.GlobalMapRO.GetBuildingEdgePoints(buildingBase.currentMapWorldBounds,
                        out float2x4 edgePoints, out int4 ownerIds, out int4 tileTypes, mapAreaId);
                    if (math.any(edgeMask))
                    {
                        _data.CommandBuffer.AddComponent<ToInside>(freeCitizen);
                        Components.Navigation.AgentTarget target;
                        Components.Navigation.AgentStatus status;
                        _navigationUtility.ForceRequest(Utility.Extensions.GetFirstByBoolMask(edgePoints, edgeMask),
                            out target, out status);
                        _data.CommandBuffer.SetComponent(freeCitizen, target);
                        _data.CommandBuffer.SetComponent(freeCitizen, status);
                    }
                }

                newItemsToAdd -= 1;
                // Swap-back removal moves the last element into the hired citizen's slot. Since
                // the cursor is decremented right after, the moved citizen is not revisited by
                // this cursor during this call. Example: with [A,B,C,D] and the cursor at 1,
                // hiring B leaves [A,D,C] and the cursor at 0.
                _data.FreeCitizensList.RemoveAtSwapBack(lastFreeCitizenIndex.Value);
                if (lastFreeCitizenCollectableIndex.Value == lastFreeCitizenIndex.Value ||
                    lastFreeCitizenCollectableIndex.Value >= _data.FreeCitizensList.Length)
                {
                    lastFreeCitizenCollectableIndex.Value -= 1;
                }

                lastFreeCitizenIndex.Value -= 1;
                // A negative cursor means the list is used up for this cursor, and later buildings
                // skip their loop entirely.
                if (lastFreeCitizenIndex.Value >= _data.FreeCitizensList.Length || lastFreeCitizenIndex.Value < 0)
                    break;
            }

            return wasWorkerAdded;
        }

        /// <summary>
        /// Fires the surplus workers but does not remove them from the buffer here; removing the
        /// buffer entries is left to whatever handles the fire.
        /// </summary>
        private void MarkRemoveWorkers(WorkersEmployment workersEmployment, DynamicBuffer<WorkerPlace> workerPlace)
        {
            int lateWorkersAmount = workerPlace.Length - workersEmployment.currentLimit;
            for (int j = 0; j < lateWorkersAmount; j++)
            {
                // Fires from the end of the buffer. With 5 workers and a limit of 3, j runs 0 and
                // 1 and fires indices 4 and 3.
                Entity workerEntityToRemove = workerPlace[workerPlace.Length - 1 - j].Worker;

                WorkersUtility.ProcessFireCitizen(_data.CommandBuffer, workerEntityToRemove);
                // The delay, for example elapsed 100 plus delay 5 giving allowedTime 105, keeps a
                // fired citizen from being rehired right away by a building that is not under
                // construction. Buildings under construction ignore it.
                _data.CommandBuffer.SetComponent(workerEntityToRemove,
                    new WorkerDistributionDelay
                    {
                        allowedTime = _data.ElapsedTime + _data.CitizenWorkDistributionDelay
                    });
            }
        }
    }
}
