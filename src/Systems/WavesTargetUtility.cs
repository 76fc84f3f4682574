/*
 * Resolves where waves should head: the position of an entity tagged as the dynamic wave target if
 * one exists, otherwise the fixed target point from the wave config. It should be built with
 * Initialize, which captures the tagged entity and the static point once; later calls look up that
 * entity's current Translation.
 */
using Components;
using Systems.GameStateSystems;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using float2 = Unity.Mathematics.float2;

namespace Systems
{
    public struct WavesTargetUtility
    {
        private Entity _waveTargetEntity;
        private float2 _waveTargetStaticPoint;
        /// <summary>
        /// Set only by Initialize, so a struct created with default or new stays false.
        /// </summary>
        private bool _initialized;
        
        public static WavesTargetUtility Initialize(SystemBase system)
        {
            return new WavesTargetUtility()
            {
                _initialized = true,
                _waveTargetEntity = system.HasSingleton<WaveDynamicTargetTagSingleton>() ? system.GetSingletonEntity<WaveDynamicTargetTagSingleton>() : Entity.Null,
                _waveTargetStaticPoint = GameState.WavesConfig.wavesTarget
            };
        }
        
        /// <summary>
        /// The Conditional attribute removes calls to this outside editor builds.
        /// </summary>
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        private void Safety()
        {
            if (!_initialized)
            {
                Debug.LogError("Wave Utility not initialized or created incorrectly! Create it with WavesTargetUtility.Initialize(SystemBase)!");
            }
        }

        public float2 GetTargetPoint(ComponentDataFromEntity<Translation> translationDataRO)
        {
            // Covers both Entity.Null and an entity that has no Translation in the lookup. The xz
            // below projects the 3D position onto the ground plane that the float2 points use.
            if (!translationDataRO.HasComponent(_waveTargetEntity))
            {
                return _waveTargetStaticPoint;
            }

            var targetTransform     = translationDataRO[_waveTargetEntity];
            var dynamicTargetPoint  = targetTransform.Value.xz;
                    
            return dynamicTargetPoint;
        }

        public bool TargetPointChanged(float2 currentWaveUnitTarget, ComponentDataFromEntity<Translation> translationDataRO, out float2 newTargetPoint)
        {
            newTargetPoint = GetTargetPoint(translationDataRO);
            // Counts as changed only when the points are at least 2 units apart (squared distance
            // 4). Example: (0,0) to (1.5,1.5) gives 4.5, so true; (0,0) to (1,1) gives 2, so
            // false.
            return math.distancesq(newTargetPoint, currentWaveUnitTarget) >= 4f;
        }
    }
}
