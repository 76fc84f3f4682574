/*
 * Computes the sandbox spawn radius from the units queued for spawning, so the circle covers
 * roughly the total area they occupy. For each (object id, count) entry it looks up the prefab
 * entity, sums radius² × count × modifier, and stores the spawn radius factor times the square
 * root of that sum in the state's spawn radius reference.
 */
using Components;
using Components.SingletonComponents;
using Systems.InputSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine;
using static Utility.UtilityMethods;
using static Unity.Mathematics.math;

namespace Systems.GameStateSystems {
    [BurstCompile]
    public struct UpdateSandboxSpawnDataJob : IJob {
        [ReadOnly] private int _spawnModifier;
        [ReadOnly] private float _spawnRadiusFactor;
        [ReadOnly] private PlayerInputState _playerInputState;
        [ReadOnly] private NativeParallelHashMap<int, int> _spawnMap;
        [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabMap;
        [ReadOnly] private ComponentDataFromEntity<UnitSizeBase> _unitSizeBase;
        [WriteOnly] private NativeReference<float> _spawnRadius;

        public static void Run(SystemBase system, SandboxCheatState state) {
            var config = GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig;
            new UpdateSandboxSpawnDataJob {
                _spawnModifier = state.shiftModifier,
                _spawnRadiusFactor = config.spawnRadiusFactor,
                _playerInputState = PlayerInputSystem.PlayerInputState,
                _spawnMap = state.spawnMap,
                _prefabMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap,
                _unitSizeBase = system.GetComponentDataFromEntity<UnitSizeBase>(true),
                _spawnRadius = state.spawnRadius
            }.Run();
        }
        
        public void Execute() {
            var values = _spawnMap.GetKeyValueArrays(Allocator.Temp);
            // Holding shift multiplies every count by the sandbox shift modifier; otherwise counts
            // are used as they are.
            int modifier = _playerInputState.isShiftPress ? _spawnModifier : 1;
            float totalArea = 0;

            for (int i = 0; i < values.Length; i++) {
                int objectKey = values.Keys[i];
                // Unknown ids are logged and left out of the sum rather than stopping the job.
                if (!_prefabMap.ContainsKey(objectKey)) {
                    Debug.LogError($"Missing object id '{objectKey}' in prefab map.");
                    continue;
                }

                var entity = _prefabMap[objectKey];
                var sizeData = _unitSizeBase[entity];
                // Example: four units of radius 0.5 add 0.25 × 4 = 1; with a shift modifier of 4
                // they add 4.
                totalArea += pow(sizeData.value.Value.radius, 2) * values.Values[i] * modifier;
            }
            
            // Square root of the summed squared radii, so 1 gives a radius equal to the factor and
            // 4 gives twice the factor; an empty spawn map yields 0.
            _spawnRadius.Value = _spawnRadiusFactor * sqrt(totalArea);
        }
    }
}
