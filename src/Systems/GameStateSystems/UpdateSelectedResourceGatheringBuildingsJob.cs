/*
 * Totals the production speed modifiers of the selected resource-gathering buildings into a shared
 * SelectedBuildingsState. Run fills the component and buffer handles and runs the job
 * synchronously over the query. Each chunk reads the state, adds the value of every
 * ProduceSpeedModifier element of its entities to the running sum, and writes the state back.
 * Unlike the producer job, this sum has no base of 1. For example, two buildings with modifiers
 * 0.2 and 0.1 leave 0.3.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Components.RawComponents;

namespace Systems.GameStateSystems
{
    [BurstCompile]
    public struct UpdateSelectedResourceGatheringBuildingsJob : IJobEntityBatch
    {
        [ReadOnly] private ComponentTypeHandle<ResourceGatheringTime> _resourceGatheringTimeTypeHandler;
        [ReadOnly] private BufferTypeHandle<ProduceSpeedModifier> _produceSpeedTypeHandler;

        private NativeReference<SelectedBuildingsState> _buildingStateReference;

        public static void Run(SystemBase system, EntityQuery query, NativeReference<SelectedBuildingsState> stateReference)
        {
            new UpdateSelectedResourceGatheringBuildingsJob()
            {
                _resourceGatheringTimeTypeHandler = system.GetComponentTypeHandle<ResourceGatheringTime>(true),
                _produceSpeedTypeHandler = system.GetBufferTypeHandle<ProduceSpeedModifier>(true),

                _buildingStateReference = stateReference
            }.Run(query);
        }

        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            var state = _buildingStateReference.Value;
            // The sum starts at 0 on the first chunk and keeps growing over all entities of all
            // chunks, so the reported value is the total over every selected building.
            var produceModifierValue = chunkIndex == 0 ? 0.0f : state.produceModifierValue;

            var resourceGatheringTimeNativeArray = chunk.GetNativeArray(_resourceGatheringTimeTypeHandler);
            var produceModifiersBuffersAccessor = chunk.GetBufferAccessor(_produceSpeedTypeHandler);

            for (int i = 0; i < resourceGatheringTimeNativeArray.Length; i++)
            {
                // Chunks without ProduceSpeedModifier buffers add nothing, but they still write
                // the running sum back to the state.
                if (produceModifiersBuffersAccessor.Length > 0)
                {
                    for (int j = 0; j < produceModifiersBuffersAccessor[i].Length; j++)
                    {
                        produceModifierValue += produceModifiersBuffersAccessor[i][j].Value;
                    }
                }

                state.produceModifierValue = produceModifierValue;
            }

            _buildingStateReference.Value = state;
        }
    }
}
