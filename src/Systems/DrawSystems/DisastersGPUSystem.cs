/*
 * Drives global shader and precipitation state for the current disaster. For drought, it sets a
 * shader keyword, a global power value and the precipitation intensity. For deadly cold, it sets a
 * keyword and the precipitation intensity, but only when precipitation is enabled and its render
 * feature is active. Both paths compute the same ramp from the disaster's start time, its
 * configured duration and the day-cycle length in the settings singleton. When the system stops
 * running, both keywords are turned off and the drought power is reset to zero.
 */
using Components;
using Components.SingletonComponents;
using RenderFeature;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Utility;

namespace Systems.DrawSystems
{
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public partial class DisastersGPUSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Names of global shader keywords that are toggled on and off as intensity crosses zero.
        /// </summary>
        private const string DroughtKeyword = "DROUGHT_ENABLED";
        private const string DeadlyColdKeyword = "DEADLY_COLD_ENABLED";

        private static readonly int DroughtPower = Shader.PropertyToID("_DroughtPower");

        #region Unity Methods
        protected override void OnCreateSimulation()
        {
            RequireSingletonForUpdate<GameRunningSingleton>();
                
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
            
            RequireSingletonForUpdate<CurrentDisasterSingleton>();
        }

        /// <summary>
        /// Runs once a required singleton disappears, for example when the disaster singleton is
        /// removed, so that no disaster visuals are left enabled.
        /// </summary>
        protected override void OnStopRunning()
        {
            Shader.DisableKeyword(DroughtKeyword);
            Shader.DisableKeyword(DeadlyColdKeyword);
            Shader.SetGlobalFloat(DroughtPower, 0);
        }
        #endregion

        protected override void OnUpdateSimulation()
        {
            if (HasSingleton<CurrentDisasterSingleton>())
            {
                var disasterSingleton = GetSingleton<CurrentDisasterSingleton>();
                var elapsedTime = GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;

                // None and SarangaRituals leave shader state unchanged, and any type not listed
                // throws.
                switch (disasterSingleton.type)
                {
                    case DisasterType.None:
                        break;
                    case DisasterType.SarangaRituals:
                        break;
                    case DisasterType.DeadlyCold:
                        UpdateColdIntensity(elapsedTime, disasterSingleton.disasterStartTime, disasterSingleton.disasterIndex);
                        break;
                    case DisasterType.DroughtAndPestilence:
                        UpdateDroughtIntensity(elapsedTime, disasterSingleton.disasterStartTime, disasterSingleton.disasterIndex);
                        break;
                    default:
                        throw new System.ArgumentOutOfRangeException();
                }
            } 
        }

        void UpdateDroughtIntensity(float elapsedTime, float startTime, int index)
        {
            // The disaster index selects the config entry that supplies the duration; an index
            // outside the array throws.
            DisasterNative disasterNative = Systems.GameStateSystems.GameState.DisastersConfig.disasters[index];
            CurrentSettingsSingleton singleton = GetSingleton<CurrentSettingsSingleton>();

            // The ramp-up length is half the configured day cycle and the fade-out length is a
            // quarter of it; a cycle of 240 gives 120 and 60.
            var dayCycleLength = singleton.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength / 2;
            var blendingTime = singleton.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength / 4;
            
            // The fade-out starts blendingTime before the disaster ends; with start 100, duration
            // 600 and cycle 240 it begins at 640.
            var endTimeWithBlend = startTime + disasterNative.duration - blendingTime;

            var forcePower = 0f;

            // Continuing the example, at 670 the power is 1 - 30/60 = 0.5, and at 160 the ramp-up
            // branch gives (160-100)/120 = 0.5.
            if (elapsedTime >= endTimeWithBlend)
            {
                forcePower = 1 - (elapsedTime - endTimeWithBlend) / blendingTime;
            }
            else
            {
                forcePower =  (elapsedTime - startTime) / dayCycleLength;
            } 

            // Clamps out-of-range results: times before the start give negative values that become
            // 0, and times past the full ramp-up give values above 1 that become 1.
            forcePower = math.clamp(forcePower, 0, 1);

            // The keyword changes only when the power crosses zero, so it is not re-enabled or
            // re-disabled on every frame.
            if (forcePower > 0f && !Shader.IsKeywordEnabled(DroughtKeyword))
            {
                Shader.EnableKeyword(DroughtKeyword);
            }
            else if (forcePower <= 0f && Shader.IsKeywordEnabled(DroughtKeyword))
            {
                Shader.DisableKeyword(DroughtKeyword);
            }
            
            Shader.SetGlobalFloat(DroughtPower, forcePower);

            WeatherConfig weatherConfig = GetSingleton<CurrentSettingsSingleton>().missionDifficultyConfiguration.weatherConfig;
            // Precipitation follows the drought power only when the weather config enables it and
            // the render feature is found and active.
            if (weatherConfig != null && weatherConfig.enablePrecipitation)
            {
                PrecipitationRenderFeature precipitationRenderFeature;
                if (RenderFeatureUtilities.TryGetRenderFeature(out precipitationRenderFeature) && precipitationRenderFeature.isActive)
                {
                    precipitationRenderFeature.UpdateIntensity(forcePower);
                }
            }
        }
        
        /// <summary>
        /// All of the deadly-cold work sits inside the precipitation checks, so without enabled
        /// precipitation and an active feature the cold keyword is never touched.
        /// </summary>
        void UpdateColdIntensity(float elapsedTime, float startTime, int index)
        {
            WeatherConfig weatherConfig = GetSingleton<CurrentSettingsSingleton>().missionDifficultyConfiguration.weatherConfig;
            if (weatherConfig != null && weatherConfig.enablePrecipitation)
            {
                PrecipitationRenderFeature precipitationRenderFeature;
                if (RenderFeatureUtilities.TryGetRenderFeature(out precipitationRenderFeature) && precipitationRenderFeature.isActive)
                {
                    DisasterNative disasterNative = Systems.GameStateSystems.GameState.DisastersConfig.disasters[index];

                    CurrentSettingsSingleton singleton = GetSingleton<CurrentSettingsSingleton>();
                    var dayCycleLength = singleton.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength / 2;
                    var blendingTime = singleton.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength / 4;
                    
                    var endTimeWithBlend = startTime + disasterNative.duration - blendingTime;

                    var forcePower = 0f;

                    if (elapsedTime >= endTimeWithBlend)
                    {
                        forcePower = 1 - (elapsedTime - endTimeWithBlend) / blendingTime;
                    }
                    else
                    {
                        forcePower =  (elapsedTime - startTime) / dayCycleLength;
                    }

                    forcePower = math.clamp(forcePower, 0, 1);
                    // Puts a floor under the power at the configured initial value; with an
                    // initial value of 0.3, a ramp value of 0.1 becomes 0.3. If the initial value
                    // is above zero, the keyword stays on even after the fade-out reaches 0.
                    forcePower = math.max(forcePower, weatherConfig.precipitationInitialPower);

                    if (forcePower > 0f && !Shader.IsKeywordEnabled(DeadlyColdKeyword))
                    {
                        Shader.EnableKeyword(DeadlyColdKeyword);
                    }
                    else if (forcePower <= 0f && Shader.IsKeywordEnabled(DeadlyColdKeyword))
                    {
                        Shader.DisableKeyword(DeadlyColdKeyword);
                    }

                    precipitationRenderFeature.UpdateIntensity(forcePower);
                }
            }
        }
    }
}
