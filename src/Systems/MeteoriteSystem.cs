/*
 * Moves each meteorite entity every frame by its velocity times the frame time, and the first time
 * it reaches or passes ground level it records the explosion through the change command buffer: an
 * explosion prefab at the impact point, a meteorite spell effect entity, a camera shake restart
 * and a one-shot stone event. Settings and the prefab map are cached when the system starts
 * running and copied into locals before the scheduled job.
 */
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.BlittableAnimationCurve;
using Audio;
using DG.Tweening;
using Unity.Burst;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems
{
    public class MeteoriteSystem : SystemBaseSimulation
    {
        protected override void OnCreateSimulation()
        {
            _meteoriteQuery = GetEntityQuery(typeof(Meteorite));
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            // The system updates only while both singletons exist and at least one Meteorite
            // entity exists.
            RequireForUpdate(_meteoriteQuery);
        }

        protected override void OnStartRunning()
        {
            // Read once when the system starts running, not on every update.
            _settings = GetSingleton<CurrentSettingsSingleton>();
            _prefabMap = GetSingleton<PrefabsMapSingleton>().prefabsMap;
        }

        protected override void OnUpdateSimulation()
        {
            var buffer = ChangeCommandBuffer;
            var destroyBuffer = DestroyCommandBuffer;
            var prefabMap = _prefabMap;
            var meteoriteExplosion = _settings.globalSettings.data.meteoriteSpellData.meteoriteExplosion;
            var deltaTime = Time.DeltaTime;
            var meteoriteExplosionCameraShakeCurve =
                _settings.globalSettings.data.meteoriteExplosionCameraShakeCurveBlittable;
            var defaultMeteoriteSpeedDelta = deltaTime * _settings.globalSettings.data.meteoriteSpellData.meteoriteSpeed;
            var defaultMeteoriteSpeed = _settings.globalSettings.data.meteoriteSpellData.meteoriteSpeed;
            var cameraShakeSingletone = GetSingletonEntity<CameraShakeSingleton>();
            Entities.ForEach((Entity e, ref Translation translation, ref Meteorite meteorite) =>
            {
                var speedData = defaultMeteoriteSpeed;
                var speedDeltaData = defaultMeteoriteSpeedDelta;
                // The per-meteorite velocity replaces the default only when its y magnitude
                // exceeds 0.001.
                if (math.abs(meteorite.speedOverride.y) > 0.001f)
                {
                    speedData = meteorite.speedOverride;
                    speedDeltaData = deltaTime * speedData;
                }
                var desiredPosition = translation.Value + speedDeltaData;
                // The exploded flag keeps the explosion to a single frame while the entity keeps
                // falling.
                if (desiredPosition.y <= 0 && !meteorite.exploded)
                {
                    // The ray starts one step behind the current position and follows the step
                    // vector to find where the path crosses the y = 0 plane.
                    UtilityMethods.RayPlaneIntersect(speedDeltaData, translation.Value - speedDeltaData,
                        math.up(),
                        float3.zero, out var point);
                    var local = point;
                    // The explosion prefab is raised to height 0.5, while the spell effect uses
                    // the unraised ground point.
                    local.y = 0.5f;
                    var explosionPrefab = meteoriteExplosion;
                    // Only a positive override is used as a prefab key; zero falls back to the
                    // settings value.
                    if (meteorite.explosionPrefabOverride > 0)
                    {
                        explosionPrefab = meteorite.explosionPrefabOverride;
                    }
                    var instance = buffer.Instantiate(prefabMap[explosionPrefab]);
                    buffer.SetComponent(instance, new Translation { Value = local });
                    meteorite.exploded = true;
                    var spellEntity = buffer.CreateEntity();
                    buffer.AddComponent(spellEntity, new SpellEffect
                    {
                        SpellType = EnumsStorage.SpellType.Meteorite,
                        targetPosition = point,
                        overrideValues = meteorite.overrideValues.xyz,
                        chainExplode = true
                    });
                    // Setting time to 0 restarts the shake with the meteorite curve.
                    buffer.SetComponent(cameraShakeSingletone,
                        new CameraShakeSingleton
                        {
                            curve = meteoriteExplosionCameraShakeCurve,
                            time = 0
                        });
                    buffer.AddComponent( instance, new OneShotEventTask{type = MapOneShotEventType.MeteoriteStone});
                }

                // The meteorite is removed once it is below one second of vertical travel; with a
                // speed y of -20 that means below y = -20.
                if (desiredPosition.y < speedData.y)
                {
                    destroyBuffer.DestroyEntity(e);
                }

                // The position is still written in the frame the entity is queued for destruction.
                translation.Value = desiredPosition;
            }).Schedule();
        }

        private EntityQuery _meteoriteQuery;
        /// <summary>
        /// Maps prefab keys to prefab entities for the explosion instantiation.
        /// </summary>
        private NativeParallelHashMap<int, Entity> _prefabMap;
        private CurrentSettingsSingleton _settings;
    }
}
