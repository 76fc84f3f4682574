/*
 * Applies UI indicator show and hide requests, grouped by a short type index, to one buffer
 * singleton holding an element per UI indicator type. ScheduleParallel runs one Execute per type
 * index in batches of one. Each Execute walks that type's requests, hands each to
 * HandleIndicatorType, which edits only the element at that index, and queues one game-state
 * update if any request changed it. Requests tied to a target entity add or remove that entity
 * from the element's references, while untied show requests append a position and a cooldown.
 */
using Components;
using Components.RawComponents;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;

namespace Systems.IndicatorsSystems
{
    [BurstCompile]
    public struct ProcessUiIndicatorsJob : IJobFor
    {
        /// <summary>
        /// Parallel indices share this buffer; each one writes only the element at its own index.
        /// </summary>
        [NativeDisableParallelForRestriction]
        private BufferFromEntity<UiIndicatorsBufferSingleton> _uiIndicatorsBufferDataRW;

        [ReadOnly] private NativeParallelMultiHashMap<short, UiIndicatorRequest> _uiIndicatorRequestsMap;
        [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
        [ReadOnly] private Entity _uiIndicatorsBufferEntity;
        private EntityCommandBuffer.ParallelWriter _changeBufferParallel;

        public static JobHandle ScheduleParallel(
            SystemBase system,
            int uiIndicatorTypesCount,
            NativeParallelMultiHashMap<short, UiIndicatorRequest> uiIndicatorRequestsMap,
            EntityCommandBuffer.ParallelWriter changeBufferParallel,
            GameStateArchetypesStorage gameStateArchetypesStorage,
            JobHandle dependency)
        {

            var job = new ProcessUiIndicatorsJob
            {
                _uiIndicatorsBufferDataRW = system.GetBufferFromEntity<UiIndicatorsBufferSingleton>(),
                _uiIndicatorRequestsMap = uiIndicatorRequestsMap,
                _gameStateArchetypesStorage = gameStateArchetypesStorage,
                _uiIndicatorsBufferEntity = system.GetSingletonEntity<UiIndicatorsBufferSingleton>(),
                _changeBufferParallel = changeBufferParallel,
            };

            // The count should match the number of elements in the singleton buffer, since Execute
            // indexes it directly with the type index.
            return job.ScheduleParallel(uiIndicatorTypesCount, 1, dependency);
        }

        public void Execute(int indicatorTypeIndex)
        {
            var uiIndicators = _uiIndicatorsBufferDataRW[_uiIndicatorsBufferEntity];

            // Types with no requests return here without allocating the per-target map or queuing
            // a game-state update.
            if (!_uiIndicatorRequestsMap.TryGetFirstValue((short)indicatorTypeIndex, out var uiIndicatorRequest, out var iterator))
                return;
            
            // Per target, records whether the last tied request seen in this Execute was a show
            // (true) or a hide (false); it lives only for this call.
            var processingHashSet = new NativeParallelHashMap<Entity, bool>(10, Allocator.Temp);
            bool hasRequests = false;

            while (true)
            {
                if (HandleIndicatorType(indicatorTypeIndex, uiIndicatorRequest, uiIndicators, processingHashSet))
                    hasRequests = true;

                if (!_uiIndicatorRequestsMap.TryGetNextValue(out uiIndicatorRequest, ref iterator))
                    break;
            }

            if (hasRequests)
                _gameStateArchetypesStorage.UpdateGameState(indicatorTypeIndex, _changeBufferParallel, GameStateUpdateTaskType.Indicators);
        }

        private static bool HandleIndicatorType(
            int existingIndicatorIndex,
            UiIndicatorRequest uiIndicatorRequest,
            DynamicBuffer<UiIndicatorsBufferSingleton> uiIndicators,
            NativeParallelHashMap<Entity, bool> processingHashSet)
        {
            // A negative index returns false without reading the buffer.
            if (existingIndicatorIndex < 0)
                return false;

            if (uiIndicatorRequest.IsReferencedIndicator)
            {
                if (processingHashSet.ContainsKey(uiIndicatorRequest.target))
                {
                    // Trace for one target: a show adds (target, true) and the reference, a later
                    // hide sets the entry to false and removes the reference, and a further show
                    // finds false, deletes the entry and is dropped.
                    if (uiIndicatorRequest.show && !processingHashSet[uiIndicatorRequest.target])
                    {
                        processingHashSet.Remove(uiIndicatorRequest.target);
                        return false;
                    }

                    if (!uiIndicatorRequest.show && processingHashSet[uiIndicatorRequest.target])
                        processingHashSet[uiIndicatorRequest.target] = false;
                }
                else
                    processingHashSet.Add(uiIndicatorRequest.target, uiIndicatorRequest.show);
            }

            // The element is a struct copy, so each branch that changes it writes it back before
            // returning.
            var existingUiIndicator = uiIndicators[existingIndicatorIndex];

            if (uiIndicatorRequest.show)
            {
                if (!uiIndicatorRequest.IsReferencedIndicator)
                {
                    // Each untied show appends another position and cooldown, even if the same
                    // values are already stored, and always reports a change.
                    existingUiIndicator.positions.Add(in uiIndicatorRequest.positionOverride);
                    existingUiIndicator.cooldowns.Add(in uiIndicatorRequest.cooldown);
                    existingUiIndicator.visible = true;
                    uiIndicators[existingIndicatorIndex] = existingUiIndicator;
                    return true;
                }

                // A target already referenced leaves the element unchanged and reports no change.
                if (uiIndicatorRequest.IsReferencedIndicator && !existingUiIndicator.HasReference(uiIndicatorRequest.target))
                {
                    existingUiIndicator.references.Add(in uiIndicatorRequest.target);
                    existingUiIndicator.visible = true;
                    uiIndicators[existingIndicatorIndex] = existingUiIndicator;
                    return true;
                }

                return false;
            }

            // Untied hides and hides for targets not in the references make no change.
            if (!uiIndicatorRequest.IsReferencedIndicator || uiIndicatorRequest.show || !existingUiIndicator.HasReference(uiIndicatorRequest.target))
                return false;

            existingUiIndicator.RemoveReference(uiIndicatorRequest.target);

            // Visibility turns off only when the last reference is removed; positions added by
            // untied requests are not checked.
            if (existingUiIndicator.references.IsEmpty)
                existingUiIndicator.visible = false;

            uiIndicators[existingIndicatorIndex] = existingUiIndicator;

            return true;
        }
    }
}
