/*
 * Sums per-day production speeds and resource consumers over the selected producers into a shared
 * SelectedBuildingsState. Run builds the job with the component handles, the permanent modifiers
 * container and the day length, then runs it synchronously over the query. Each chunk copies the
 * state out, adds each entity's speed to the total for its resource type, and writes the state
 * back, so totals accumulate over all chunks. Each speed combines the research-adjusted base data,
 * worker occupancy, speed-modifier buffers and a per-worker-type speed modifier.
 */
using ScriptableObjectDefinitions;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Components;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using Components.SingletonComponents;
using Utility;
using Utility.EnumsStorage;

namespace Systems.GameStateSystems
{
    [BurstCompile]
    public struct UpdateSelectedProducersJob : IJobEntityBatch
    {
        [ReadOnly] private ComponentTypeHandle<BuildingBase> _buildingBaseTypeHandler;
        [ReadOnly] private ComponentTypeHandle<ProducerBase> _producerBaseTypeHandler;
        [ReadOnly] private ComponentTypeHandle<ResearchAffectedData> _researchAffectedDataTypeHandler;

        [ReadOnly] private ComponentTypeHandle<WorkersEmployment> _workerEmploymentTypeHandler;
        [ReadOnly] private ComponentTypeHandle<SelfProducer> _selfProducerTypeHandler;

        [ReadOnly] private BufferTypeHandle<WorkerPlace> _workerPlaceTypeHandler;
        [ReadOnly] private BufferTypeHandle<ProduceSpeedModifier> _produceSpeedTypeHandler;

        [ReadOnly] private ComponentDataFromEntity<ResearchProducerAffectData> _researchProducerAffectData;

        /// <summary>
        /// Supplies the work-speed modifier for the citizen type chosen from the building type.
        /// </summary>
        [ReadOnly] private PermanentModifiers _permanentModifiers;

        private NativeReference<SelectedBuildingsState> _buildingStateReference;

        /// <summary>
        /// Scales every per-tick speed into an amount per day cycle.
        /// </summary>
        private float _dayCycleLength;

        public static void Run(SystemBase system, EntityQuery query, NativeReference<SelectedBuildingsState> stateReference, float dayCycleLength)
        {
            new UpdateSelectedProducersJob()
            {
                _buildingBaseTypeHandler = system.GetComponentTypeHandle<BuildingBase>(true),
                _producerBaseTypeHandler = system.GetComponentTypeHandle<ProducerBase>(true),
                _researchAffectedDataTypeHandler = system.GetComponentTypeHandle<ResearchAffectedData>(true),

                _workerEmploymentTypeHandler = system.GetComponentTypeHandle<WorkersEmployment>(true),
                _selfProducerTypeHandler = system.GetComponentTypeHandle<SelfProducer>(true),

                _workerPlaceTypeHandler = system.GetBufferTypeHandle<WorkerPlace>(true),
                _produceSpeedTypeHandler = system.GetBufferTypeHandle<ProduceSpeedModifier>(true),

                _researchProducerAffectData = system.GetComponentDataFromEntity<ResearchProducerAffectData>(true),
                _permanentModifiers = SharedNativeContainersUtility.GetContainer<PermanentModifiers, PermanentModifiersSingleton>(system),

                _buildingStateReference = stateReference,
                _dayCycleLength = dayCycleLength
            }.Run(query);
        }

        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            var state = _buildingStateReference.Value;

            // These are declared once per chunk and reset for each entity, so modifier sums and
            // the worker ratio do not carry over between entities in the same chunk.
            var produceModifierValue = 1.0f; 
            var workerMaxProduceMultiplier = 1.0f;

            var producerBaseNativeArray = chunk.GetNativeArray(_producerBaseTypeHandler);
            var workerEmploymentNativeArray = chunk.GetNativeArray(_workerEmploymentTypeHandler);
            var researchAffectDataNativeArray = chunk.GetNativeArray(_researchAffectedDataTypeHandler);
            var buildingBaseNativeArray = chunk.GetNativeArray(_buildingBaseTypeHandler);

            var produceModifiersBuffersAccessor = chunk.GetBufferAccessor(_produceSpeedTypeHandler);
            var employedWorkerPlaceBuffersAccessor = chunk.GetBufferAccessor(_workerPlaceTypeHandler);
            var selfProducerNativeArray = chunk.GetNativeArray(_selfProducerTypeHandler);

            var isBuilding = chunk.Has(_buildingBaseTypeHandler);

            for (int i = 0; i < producerBaseNativeArray.Length; i++)
            {
                produceModifierValue = 1.0f;
                workerMaxProduceMultiplier = 1.0f;

                // A buffer accessor length of zero means the chunk has no ProduceSpeedModifier
                // buffers, so the multiplier stays at 1.
                if (produceModifiersBuffersAccessor.Length > 0)
                {
                    for (int j = 0; j < produceModifiersBuffersAccessor[i].Length; j++)
                    {
                        // Modifiers add to a base of 1, so values 0.2 and 0.3 give a multiplier of
                        // 1.5.
                        workerMaxProduceMultiplier += produceModifiersBuffersAccessor[i][j].Value;
                    }
                }

                // Overwritten for each entity, so the state holds only the last entity's modifier
                // sum, 0.5 in the example above.
                state.produceModifierValue = workerMaxProduceMultiplier - 1.0f;
                
                // Chunks with WorkerPlace buffers are also expected to carry WorkersEmployment,
                // which is indexed at the same position.
                if (employedWorkerPlaceBuffersAccessor.Length > 0)
                {
                    var workersBuffer = employedWorkerPlaceBuffersAccessor[i];
                    var workersAllocation = workerEmploymentNativeArray[i];
                    ref var placeAvailable = ref workersAllocation.workerPoints.Value;

                    // The occupancy ratio is filled places over available points. For example, 2
                    // workers out of 4 points gives 0.5. With no worker buffer the ratio stays 1.
                    produceModifierValue = (float)workersBuffer.Length / placeAvailable.Length;
                }

                // Following the example, 0.5 * 1.5 gives a production factor of 0.75.
                produceModifierValue *= workerMaxProduceMultiplier;

                var baseData = producerBaseNativeArray[i].value.Value;

                if (researchAffectDataNativeArray.Length > 0)
                { 
                    var affect = researchAffectDataNativeArray[i].affect;

                    if (_researchProducerAffectData.HasComponent(affect))
                    {
                        // Research data replaces the producer base data only when the affect
                        // entity carries ResearchProducerAffectData.
                        baseData = _researchProducerAffectData[affect].value;
                    }
                }

                // Non-building producers and building types that are not listed keep the
                // Unemployed type for the work-speed lookup.
                var relatedWorkerType = CitizenType.Unemployed;
                if (isBuilding)
                {
                    var building = buildingBaseNativeArray[i].value.Value;
                    switch (building.type)
                    {
                        case BuildingType.BuildersHouse:
                        case BuildingType.Cemetery:
                            break;
                        case BuildingType.BerryPickerHouse:
                            relatedWorkerType = CitizenType.BerryPicker;
                            break;
                        case BuildingType.FisherHouse:
                            relatedWorkerType = CitizenType.Fisher;
                            break;
                        case BuildingType.Farm:
                            relatedWorkerType = CitizenType.Farmer;
                            break;
                        case BuildingType.ForesterHouse:
                            relatedWorkerType = CitizenType.Forester;
                            break;
                        case BuildingType.IronMine:
                            relatedWorkerType = CitizenType.Steelmaker;
                            break;
                        case BuildingType.StoneMine:
                            relatedWorkerType = CitizenType.StoneCutter;
                            break;
                        case BuildingType.SawmillHouse:
                            relatedWorkerType = CitizenType.Woodcutter;
                            break;
                        case BuildingType.SoulStoneMine:
                            relatedWorkerType = CitizenType.SoulBlacksmith;
                            break;
                    }
                }

                var workerSpeedModifier = _permanentModifiers.GetWorkSpeedModifier(relatedWorkerType);
                // produceSpeed 2, factor 0.75, worker modifier 1 and day length 60 give 90 per
                // day.
                var producerSpeed = baseData.produceSpeed * produceModifierValue * workerSpeedModifier * _dayCycleLength;
                if (selfProducerNativeArray.Length > 0)
                {
                    // A self producer treats produceSpeed as a divisor and ignores the worker
                    // modifier. With a minimum count of 2, day length 60, factor 1 and
                    // produceSpeed 30, the result is 4. A paused one contributes 0.
                    producerSpeed = selfProducerNativeArray[i].paused ? 0.0f : baseData.minimumProduceCount * _dayCycleLength * produceModifierValue / baseData.produceSpeed;
                }

                // Each producer adds to exactly one total, the one matching its base type, and
                // types that are not listed add nothing.
                if (baseData.type == ResourceType.Food)
                {
                    state.totalFoodProduceSpeed += producerSpeed;
                }

                if (baseData.type == ResourceType.Wood)
                {
                    state.totalWoodProduceSpeed += producerSpeed;
                }

                if (baseData.type == ResourceType.Stone)
                {
                    state.totalStoneProduceSpeed += producerSpeed;
                }

                if (baseData.type == ResourceType.Iron)
                {
                    state.totalIronProduceSpeed += producerSpeed;
                }

                if (baseData.type == ResourceType.Souls)
                {
                    state.totalSoulsProduceSpeed += producerSpeed;
                }

                if (baseData.type == ResourceType.Spirit)
                {
                    state.totalSpiritProduceSpeed += producerSpeed;
                }

                if (baseData.type == ResourceType.Bones)
                {
                    state.totalBonesProduceSpeed += producerSpeed;
                }

                // Only a positive requirement of wood, iron or spirit counts. The consumer count
                // grows with each such producer, while the amount keeps the last producer's value.
                if (baseData.requireAnotherResourceForProduce)
                {
                    if (baseData.requiredType == ResourceType.Wood && baseData.requiredAmount > 0)
                    {
                        state.woodConsumersCount++;
                        state.woodConsumersAmount = baseData.requiredAmount;
                    }
                    else if (baseData.requiredType == ResourceType.Iron && baseData.requiredAmount > 0)
                    {
                        state.ironConsumersCount++;
                        state.ironConsumersAmount = baseData.requiredAmount;
                    }
                    else if (baseData.requiredType == ResourceType.Spirit && baseData.requiredAmount > 0)
                    {
                        state.spiritConsumersCount++;
                        state.spiritConsumersAmount = baseData.requiredAmount;
                    }
                }
            }
            _buildingStateReference.Value = state;
        }
    }
}
