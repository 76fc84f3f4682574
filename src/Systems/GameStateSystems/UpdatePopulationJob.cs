/*
 * Sums the housing capacity and birth rate of each house in the query into the shared CommonState.
 * Each house adds its base peopleCapacity plus the largest value in its MaxHousematesModifier
 * buffer to populationMaxValue, and adds its bornCoefficient to totalBirthRate. The job runs
 * synchronously, and each chunk reads the state, adds to it and writes it back, so the totals
 * build on whatever the reference already held.
 */
using Components;
using Components.RawComponents;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace Systems.GameStateSystems {
    
    [BurstCompile]
    public struct UpdatePopulationJob : IJobEntityBatch {
        [ReadOnly]
        private ComponentTypeHandle<HouseBase> _houseBaseTypeHandler;
        [ReadOnly]
        private BufferTypeHandle<MaxHousematesModifier> _maxHousematesModifierTypeHandler;
        private NativeReference<CommonState> _commonStateReference;

        public static void Run(
            SystemBase system,
            EntityQuery query,
            NativeReference<CommonState> stateReference) {
            new UpdatePopulationJob() {
                _houseBaseTypeHandler = system.GetComponentTypeHandle<HouseBase>(true),
                _maxHousematesModifierTypeHandler = system.GetBufferTypeHandle<MaxHousematesModifier>(true),
                _commonStateReference = stateReference
            }.Run(query);
        }

        public void Execute(ArchetypeChunk chunk, int chunkIndex) {
            var currentState = _commonStateReference.Value;
            var houseBases = chunk.GetNativeArray(_houseBaseTypeHandler);
            var maxHousemateModifiers = chunk.GetBufferAccessor(_maxHousematesModifierTypeHandler);

            for (int i = 0; i < houseBases.Length; i++) {
                var housematesBonus = 0;
                // A chunk without the buffer gives an accessor of length 0, so there is no bonus.
                // The bonus starts at 0 and only the largest modifier counts, so values [2, 5, 3]
                // give 5 and negative values are ignored.
                if (maxHousemateModifiers.Length > 0) {
                    for (int j = 0; j < maxHousemateModifiers[i].Length; j++) {
                        if(housematesBonus < maxHousemateModifiers[i][j].Value)
                            housematesBonus = maxHousemateModifiers[i][j].Value;
                    }
                }

                var houseBase = houseBases[i];
                var data = houseBase.value.Value;
                currentState.populationMaxValue += data.peopleCapacity + housematesBonus;
                currentState.totalBirthRate += data.bornCoefficient;
            }
            
            _commonStateReference.Value = currentState;
        }
    }
}
