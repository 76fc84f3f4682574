/*
 * Simulates a drifting wind and feeds it to shaders and to smoke particle systems. On start, the
 * system disables itself when wind is off; otherwise it publishes the fixed wind parameters as
 * global shader values and snaps the current direction and strength onto newly chosen random
 * targets. Each update counts down two timers that pick new random targets, eases the current
 * direction and strength toward them, and publishes the direction vector with strength and an
 * accumulated wind time. While either value is changing, the velocity curves of each smoke entity
 * are rebuilt from its stored initial curve, scaled by the wind.
 */
using Components;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using Utility;
using Attributes;
using Systems.ComponentSystemGroups;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Systems.WeatherSystems
{
    [UpdateInGroup(typeof(WeatherSystemGroup))]
    public class WindSystem : SystemBaseSimulation
    {
        private static readonly int WindTime = Shader.PropertyToID("_WindTime");
        private static readonly int WindScale = Shader.PropertyToID("_WindScale");
        private static readonly int WindMedian = Shader.PropertyToID("_WindMedian");
        private static readonly int WindMaximumSpeed = Shader.PropertyToID("_WindMaximumSpeed");
        private static readonly int GrassStrengthMultiplier = Shader.PropertyToID("_GrassStrengthMultiplier");
        private static readonly int WindNightSpeedMultiplier = Shader.PropertyToID("_WindNightSpeedMultiplier");
        private static readonly int WindNoiseTexture = Shader.PropertyToID("_WindNoiseTexture");
        private static readonly int WindCurrentData = Shader.PropertyToID("_WindCurrentData");


        private EntityQuery _smokeEmittersQuery;

        /// <summary>
        /// xyz holds the horizontal direction the wind blows toward (the forward axis rotated by
        /// the current direction) and w holds the current strength; both go to shaders as one
        /// global vector.
        /// </summary>
        private float4 _windCurrentData;

        private float _currentWindStrength;
        private float _targetWindStrength;

        private quaternion _currentWindDirection;
        private quaternion _targetWindDirection;

        /// <summary>
        /// The turn size in degrees at the moment a new target was chosen; UpdateDirection uses it
        /// to tell how far into the turn it is.
        /// </summary>
        private float _startWindAngle;
        /// <summary>
        /// Yaw of the latest target in degrees; each new target is picked relative to it, so the
        /// heading wanders instead of jumping to any angle.
        /// </summary>
        private float _targetWindAngle;

        private float _windStrengthTimer;
        private float _windDirectionTimer;

        /// <summary>
        /// Wind time grows in proportion to strength, so shader animation speeds up with stronger
        /// wind instead of following the raw clock.
        /// </summary>
        private float _windTime;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();

            _smokeEmittersQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<Smoke>() }
            });
        }

        [ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            var weatherSettings = GetSingleton<CurrentSettingsSingleton>().missionDifficultyConfiguration.weatherConfig;

            if (weatherSettings == null || !weatherSettings.enableWind)
            {
                // Disabling stops further updates; OnDestroy sets Enabled back to true.
                Enabled = false;
                return;
            }

            _windTime = 0f;

            Shader.SetGlobalFloat(WindScale, weatherSettings.windScale);
            Shader.SetGlobalFloat(WindMedian, weatherSettings.windMedian);
            Shader.SetGlobalFloat(WindMaximumSpeed, weatherSettings.windMaximumSpeed);
            Shader.SetGlobalFloat(GrassStrengthMultiplier, weatherSettings.grassStrengthMultiplier);
            Shader.SetGlobalFloat(WindNightSpeedMultiplier, weatherSettings.windNightSpeedMultiplier);
            Shader.SetGlobalTexture(WindNoiseTexture, weatherSettings.windNoiseTexture);
            Shader.SetGlobalFloat(WindTime, _windTime);

            SetNewDirection(weatherSettings);
            SetNewStrength(weatherSettings);

            // Snapping current onto target makes the first frame start with a settled wind instead
            // of easing in from zero strength and the identity rotation.
            _currentWindStrength = _targetWindStrength;
            _currentWindDirection = _targetWindDirection;

            _windCurrentData.xyz = math.mul(_currentWindDirection, math.forward());
            _windCurrentData.w = _currentWindStrength;

            Shader.SetGlobalVector(WindCurrentData, _windCurrentData);
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            Enabled = true;
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            if (!Enabled) return;

            var weatherSettings = GetSingleton<CurrentSettingsSingleton>().missionDifficultyConfiguration.weatherConfig;
            ProcessWind(weatherSettings, out bool windChangeInProgress);
            ProcessSmokeEmitters(weatherSettings, GetSingleton<CurrentSessionTimeSingleton>(), windChangeInProgress);
        }

        private void ProcessWind(WeatherConfig weatherSettings, out bool windChangeInProgress)
        {
            _windStrengthTimer -= Time.DeltaTime;

            // The direction timer runs only once the previous turn has finished, so a new heading
            // is never chosen mid-turn; the strength timer runs regardless.
            if (_currentWindDirection.RotationEquals(_targetWindDirection))
                _windDirectionTimer -= Time.DeltaTime;

            if (_windDirectionTimer <= 0f)
                SetNewDirection(weatherSettings);

            if (_windStrengthTimer <= 0f)
                SetNewStrength(weatherSettings);

            // The non-short-circuit | makes both updates run every frame; with || a turning wind
            // would freeze the strength update.
            windChangeInProgress = UpdateDirection(weatherSettings) | UpdateStrength(weatherSettings);

            // Both updaters write into _windCurrentData, so this one upload covers either change.
            if (windChangeInProgress)
                Shader.SetGlobalVector(WindCurrentData, _windCurrentData);

            // Example: a strength of 5 and a 0.02 s frame add 0.005.
            _windTime += (Time.DeltaTime / 20f) * _currentWindStrength;
            Shader.SetGlobalFloat(WindTime, _windTime);
        }

        private void SetNewDirection(WeatherConfig weatherSettings)
        {
            _windDirectionTimer = UnityEngine.Random.Range(weatherSettings.windDirectionChangeTimeRange.x, weatherSettings.windDirectionChangeTimeRange.y);

            // The new yaw lies within windDirectionChangeMaxAngle of the previous target yaw; for
            // example, a previous yaw of 30 and a maximum of 45 give a pick between -15 and 75
            // degrees.
            float minAngle = _targetWindAngle - weatherSettings.windDirectionChangeMaxAngle;
            float maxAngle = _targetWindAngle + weatherSettings.windDirectionChangeMaxAngle;
            float newWindAngle = UnityEngine.Random.Range(minAngle, maxAngle);

            _targetWindAngle = newWindAngle;
            _targetWindDirection = quaternion.Euler(0f, math.radians(_targetWindAngle), 0f);

            _startWindAngle = math.degrees(_currentWindDirection.Angle(_targetWindDirection));
        }

        private void SetNewStrength(WeatherConfig weatherSettings)
        {
            _windStrengthTimer = UnityEngine.Random.Range(weatherSettings.windStrengthChangeTimeRange.x, weatherSettings.windStrengthChangeTimeRange.y);
            _targetWindStrength = UnityEngine.Random.Range(weatherSettings.windMinimumSpeed, weatherSettings.windMaximumSpeed);
        }

        private bool UpdateDirection(WeatherConfig weatherSettings)
        {
            // Does nothing when the directions are already aligned or when time is paused, and
            // reports no change in that case.
            if (_currentWindDirection.RotationEquals(_targetWindDirection) || Time.DeltaTime <= 0f)
                return false;

            var angle = math.degrees(_currentWindDirection.Angle(_targetWindDirection));

            // Eases in over the first 15 degrees of the turn and out over the last 15. Example: a
            // 40-degree turn with 35 left has turned 5, which gives 0.33 for the start term while
            // the end term is 1.
            var initialAngle = math.saturate((_startWindAngle - angle) / 15f);
            var finalAngle = math.saturate(angle / 15f);

            // The 0.001 floor keeps the turn moving at its very start and end instead of stalling;
            // the smaller multiplier, about 0.33 in the example, scales windDirectionChangeSpeed
            // in degrees per second.
            var startMultiplier = math.lerp(0.001f, 1f, initialAngle);
            var endMultiplier = math.lerp(0.001f, 1f, finalAngle);

            _currentWindDirection = _currentWindDirection.RotateTowards(_targetWindDirection, math.radians(Time.DeltaTime * weatherSettings.windDirectionChangeSpeed * math.min(endMultiplier, startMultiplier)));
            _windCurrentData.xyz = math.mul(_currentWindDirection, math.forward());

            return true;
        }

        private bool UpdateStrength(WeatherConfig weatherSettings)
        {
            // Within 0.001 the strength counts as reached and stops reporting a change, which also
            // stops the smoke curves from being rebuilt.
            if (math.abs(_currentWindStrength - _targetWindStrength) <= 0.001f || Time.DeltaTime <= 0f)
                return false;

            // Each frame moves a fraction of the remaining gap, so the approach slows near the
            // target; for example, a gap of 2, a 0.02 s frame and a speed of 1 add 0.04.
            var delta = (_targetWindStrength - _currentWindStrength) * Time.DeltaTime * weatherSettings.windStrengthChangeSpeed;
            _currentWindStrength += delta;
            _windCurrentData.w = _currentWindStrength;

            return true;
        }

        private float GetWindStrengthNormalized(WeatherConfig weatherSettings, CurrentSessionTimeSingleton timeSingleton)
        {
            // Example: a strength of 6 out of a maximum of 10 gives 0.6; with a night multiplier
            // of 0.5 at full night intensity the result is 0.3.
            return math.saturate(_currentWindStrength / weatherSettings.windMaximumSpeed) * math.lerp(1f, weatherSettings.windNightSpeedMultiplier, timeSingleton.nightIntensity);
        }

        private void ProcessSmokeEmitters(WeatherConfig weatherSettings, CurrentSessionTimeSingleton timeSingleton, bool windChangeInProgress)
        {
            // Curves are rebuilt only while the wind is changing, so a settled wind keeps the last
            // curves in place.
            if (_smokeEmittersQuery.IsEmptyIgnoreFilter || !windChangeInProgress)
                return;

            var strength = GetWindStrengthNormalized(weatherSettings, timeSingleton) * weatherSettings.smokeParticlesStrengthMultiplier;

            float windX = (_windCurrentData.x * strength);
            float windZ = (_windCurrentData.z * strength);

            var smokeEntityArray = _smokeEmittersQuery.ToEntityArray(Allocator.Temp);
            for (int i = 0; i < smokeEntityArray.Length; i++)
            {
                var smokeEntity = smokeEntityArray[i];
                var smokeComponentData = EntityManager.GetComponentData<Smoke>(smokeEntity);

                var velocityModule = EntityManager.GetComponentObject<ParticleSystem>(smokeEntity).velocityOverLifetime;
                var xAxisCurve = velocityModule.x;
                var zAxisCurve = velocityModule.z;

                // New curves are filled from the stored initial curve each time, so the scaling
                // never compounds across rebuilds.
                xAxisCurve.curve = new AnimationCurve();
                zAxisCurve.curve = new AnimationCurve();

                for (int j = 0; j < smokeComponentData.initialCurve.keys.Length; j++)
                {
                    var initialKey = smokeComponentData.initialCurve.keys[j];

                    AddCurveKeys(ref xAxisCurve, initialKey, windX);
                    AddCurveKeys(ref zAxisCurve, initialKey, windZ);
                }

                // The multiplier is also taken from the stored initial value rather than the
                // current one.
                xAxisCurve.curveMultiplier = smokeComponentData.initialMultiplier * strength;
                zAxisCurve.curveMultiplier = smokeComponentData.initialMultiplier * strength;

                // Particle modules and MinMaxCurve are structs, so the edited curves take effect
                // only after being assigned back to the module.
                velocityModule.x = xAxisCurve;
                velocityModule.z = zAxisCurve;
            }
        }

        private void AddCurveKeys(ref ParticleSystem.MinMaxCurve curve, Keyframe kf, float multiplier)
        {
            // Scaling the tangents along with the value keeps the curve's shape in proportion; the
            // keyframe is a struct copy, so the stored initial curve is left untouched.
            kf.value *= multiplier;
            kf.inTangent *= multiplier;
            kf.outTangent *= multiplier;

            curve.curve.AddKey(kf);
        }
    }
}
