/*
 * Finds gate open or close processes started by an all-gates command and stores the longest
 * remaining time in the shared CommonState as the global open or close cooldown. Run builds the
 * job with read-only component handles and runs it synchronously over the query with
 * IJobEntityBatch.Run, so chunks are handled one after another on the calling thread. Each Execute
 * copies the CommonState out of the NativeReference, updates the copy and writes it back, so
 * results from earlier chunks carry into later ones.
 */
using Components;
using Components.RawComponents;
using Components.Structs;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Systems.GameStateSystems {
    
    [BurstCompile]
    public struct UpdateGatesJob : IJobEntityBatch {
        [ReadOnly]
        private ComponentTypeHandle<GateState> _gateStateTypeHandler;
        [ReadOnly]
        private ComponentTypeHandle<OpenCloseGateProcess> _openCloseGateProcessTypeHandler;
        [ReadOnly]
        private ComponentTypeHandle<GateBase> _gateBaseTypeHandler;
        private NativeReference<CommonState> _commonStateReference;        
        
        public static void Run(
            SystemBase system,
            EntityQuery query,
            NativeReference<CommonState> stateReference) {
            new UpdateGatesJob() {
                _gateStateTypeHandler = system.GetComponentTypeHandle<GateState>(true),
                _openCloseGateProcessTypeHandler = system.GetComponentTypeHandle<OpenCloseGateProcess>(true),
                _gateBaseTypeHandler = system.GetComponentTypeHandle<GateBase>(true),
                _commonStateReference = stateReference
            }.Run(query);
        }

        public void Execute(ArchetypeChunk chunk, int chunkIndex) {
            var currentState = _commonStateReference.Value;
            var openCloseGateProcesses = chunk.GetNativeArray(_openCloseGateProcessTypeHandler);
            var gateStates = chunk.GetNativeArray(_gateStateTypeHandler);
            var gateBases = chunk.GetNativeArray(_gateBaseTypeHandler);
            
            // GetNativeArray gives an empty array for a chunk without OpenCloseGateProcess, so
            // such a chunk is skipped and the shared state is left untouched.
            if (openCloseGateProcesses.Length == 0)
                return;
            
            for (int i = 0; i < gateStates.Length; i++) {
                var open = openCloseGateProcesses[i].toOpen;
                if (openCloseGateProcesses[i].fromAllCommand) {
                    var gate = gateBases[i];
                    var openCloseTime = gate.baseData.Value.openCloseTime;
                    // Time left in the process: an openCloseTime of 5 with 2 already elapsed gives
                    // 3.
                    var remaining = openCloseTime - openCloseGateProcesses[i].time;
                    if (open) {
                        // x holds the remaining time and y the full duration, and a y of 0 marks
                        // the cooldown as unset, so any remaining time is taken. Otherwise only a
                        // longer remaining time replaces it: (1.5, 4) becomes (3, 5).
                        if (currentState.openGateCooldown.y == 0 || currentState.openGateCooldown.x < remaining)
                            currentState.openGateCooldown = new float2(remaining, openCloseTime);
                    } else {
                        if (currentState.closeGateCooldown.y == 0 || currentState.closeGateCooldown.x < remaining)
                            currentState.closeGateCooldown = new float2(remaining, openCloseTime);
                    }
                }
            }

            _commonStateReference.Value = currentState;
        }
    }
}
