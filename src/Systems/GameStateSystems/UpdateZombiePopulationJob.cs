/*
 * Adds each burial ground's birth contribution to totalBirthRate in the shared CommonState. A
 * burial ground contributes its bornCount plus the largest value in its MaxHousematesModifier
 * buffer, so that modifier raises births here instead of capacity. The job runs synchronously over
 * the query, and each chunk reads the state, adds to it and writes it back.
 */
using Components;
using Components.RawComponents;
using Components.Structs;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

namespace Systems.GameStateSystems {
    
    [BurstCompile]
    public struct UpdateZombiePopulationJob : IJobEntityBatch { 
        [ReadOnly]
        private ComponentTypeHandle<BurialGroundBase> _burialGroundBaseTypeHandler;
        [ReadOnly]
        private BufferTypeHandle<MaxHousematesModifier> _maxHousematesModifierTypeHandler;
        private NativeReference<CommonState> _commonStateReference;

        public static void Run(
            SystemBase system,
            EntityQuery query,
            NativeReference<CommonState> stateReference) {
            new UpdateZombiePopulationJob() {
                _burialGroundBaseTypeHandler = system.GetComponentTypeHandle<BurialGroundBase>(true),
                _maxHousematesModifierTypeHandler = system.GetBufferTypeHandle<MaxHousematesModifier>(true),
                _commonStateReference = stateReference
            }.Run(query);
        }
        
        public void Execute(ArchetypeChunk chunk, int chunkIndex) {
            var currentState = _commonStateReference.Value;
            var burialGroundBases = chunk.GetNativeArray(_burialGroundBaseTypeHandler);
            var maxHousemateModifiers = chunk.GetBufferAccessor(_maxHousematesModifierTypeHandler);

            for (int i = 0; i < burialGroundBases.Length; i++) {
                var burialGroundBase = burialGroundBases[i];
                // Taken by ref so the blob data is read in place and not copied.
                ref BurialGroundData data = ref burialGroundBase.value.Value;

                var bonusBirthRate = 0;
                // With no buffer in the chunk the length is 0 and the bonus is 0. Otherwise the
                // largest non-negative value is used, so a bornCount of 2 with modifiers [1, 4]
                // adds 6.
                if (maxHousemateModifiers.Length > 0) {
                    for (int j = 0; j < maxHousemateModifiers[i].Length; j++) {
                        if(bonusBirthRate < maxHousemateModifiers[i][j].Value)
                            bonusBirthRate = maxHousemateModifiers[i][j].Value;
                    }
                }
                
                currentState.totalBirthRate += data.bornCount + bonusBirthRate;
            }
            
            _commonStateReference.Value = currentState;
        }
    }
}
