/*
 * Plays a one-shot vertical camera shake from a singleton that holds a blittable animation curve
 * and a playback time, where a negative time means idle. Each update samples the curve at the
 * current time and writes the result as the camera entity's Y translation, then advances the time.
 * Once the time passes the last keyframe, it resets the curve cache, sets the time back to -1 and
 * returns Y to 0.
 */
using Unity.Entities;
using Unity.Transforms;
using Unity.Mathematics;
using UnityEngine;

namespace Systems
{
    public partial class CameraShakeSystem : SystemBaseSimulation
    {
        [Attributes.ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            EntityManager.CreateEntity(typeof(Components.SingletonComponents.CameraShakeSingleton));
            
            // Starting at -1 keeps the shake idle until its time is set to 0 or above.
            SetSingleton(new Components.SingletonComponents.CameraShakeSingleton { time = -1f });

            RequireForUpdate(GetEntityQuery(typeof(Components.MainCameraRoot)));
            RequireSingletonForUpdate<Components.SingletonComponents.CurrentSettingsSingleton>();
            RequireSingletonForUpdate<Components.SingletonComponents.GameRunningSingleton>();
            RequireSingletonForUpdate<Components.SingletonComponents.CameraShakeSingleton>();
        }

        protected override void OnUpdateSimulation()
        {
            if (!TryGetSingleton(out Components.MainCameraRoot cameraRoot) || GetSingleton<Components.SingletonComponents.CameraShakeSingleton>().time < 0) return;
            // Unscaled delta keeps the shake at wall-clock speed even when the time scale is
            // changed or is zero.
            var deltaTime = UnityEngine.Time.unscaledDeltaTime;

            Entities.ForEach((Entity e, ref Components.SingletonComponents.CameraShakeSingleton shakeData) =>
            {
                var cameraEntity = cameraRoot.camera;
                var translation = GetComponent<Translation>(cameraEntity);
                var position = translation.Value;

                position.y = Utility.BlittableAnimationCurve.AnimationCurveEvaluator.Evaluate(shakeData.time, ref shakeData.curve);
                shakeData.time += deltaTime;

                ref var keyframesTime = ref shakeData.curve.CurveBlob.Value.KeyframesTime;
                var lastKeyframeTime = keyframesTime[keyframesTime.Length - 1];

                // The last keyframe's time marks the curve's end; with keyframes ending at 0.5 and
                // time 0.52, playback stops and the camera is put back at Y 0.
                if (shakeData.time > lastKeyframeTime)
                {
                    shakeData.curve.Cache.Reset();
                    shakeData.time = -1f;
                    position.y = 0f;
                }

                translation.Value = position;
                SetComponent(cameraEntity, translation);
            }).Schedule();
        }
    }
}
