/*
 * Turns the precipitation render feature on or off for the current mission, based on the weather
 * configuration, and pushes the cold-unit tint to shaders. All of the work happens when the system
 * starts running and when it is destroyed; the per-frame update only checks the flag.
 */
using Components;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using Utility;
using Attributes;
using Systems.ComponentSystemGroups;
using RenderFeature;
using Unity.Entities;
using UnityEngine;

namespace Systems.WeatherSystems
{
    [UpdateAfter(typeof(WindSystem))]
    [UpdateInGroup(typeof(WeatherSystemGroup))]
    public class PrecipitationDrawSystem : SystemBaseSimulation
    {
        private static readonly int ColdColor = Shader.PropertyToID("_ColdColor");

        /// <summary>
        /// Starts as true and is worked out again on each start, so an earlier mission's setting
        /// does not carry over.
        /// </summary>
        private bool _enabled = true;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            RequireSingletonForUpdate<MainCameraRoot>();
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
        }

        [ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            var weatherSettings = GetSingleton<CurrentSettingsSingleton>().missionDifficultyConfiguration.weatherConfig;
            _enabled = true;

            // A missing weather configuration counts as precipitation turned off, but the cold
            // colour is still set whenever a configuration exists.
            if (weatherSettings == null ||  !weatherSettings.enablePrecipitation) _enabled = false;
            if (weatherSettings != null)
                Shader.SetGlobalColor(ColdColor, weatherSettings.coldUnitsColor);
            if (RenderFeatureUtilities.TryGetRenderFeature(out PrecipitationRenderFeature precipitationRenderFeature))
            {
                // The feature is reset before it is toggled, and it gets the configuration only
                // when active, so it is never initialized with a null configuration.
                precipitationRenderFeature.Reset();
                
                precipitationRenderFeature.SetActive(_enabled);
                if (_enabled)
                    precipitationRenderFeature.ExternalInitialize(weatherSettings);
            }
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            if (RenderFeatureUtilities.TryGetRenderFeature(out PrecipitationRenderFeature precipitationRenderFeature))
            {
                precipitationRenderFeature.Reset();
                // On teardown the feature is left active, which matches the flag's default value.
                precipitationRenderFeature.SetActive(true);
            }

            _enabled = true;
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            if (!_enabled) return;
        }
    }
}
