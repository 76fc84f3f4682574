/*
 * Runs a repeating day/night cycle from the session's elapsed time and the mission difficulty's
 * cycle settings. Each update, the current point in the cycle is classed as day or night. When
 * that changes, and while the transition window lasts, the system recomputes a blend value and
 * queues an ambient-audio task. It then rotates Light entities and sets their intensity, shadow
 * strength, the scene's ambient colour and a global night-intensity shader value. Each switch to
 * day also rolls the daily resource statistics over. _previousIsDay and _inChangeProcess carry
 * this state from one update to the next.
 */
using Attributes;
using Components.RawComponents;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Unity.Transforms;
using Utility;

namespace Systems
{
    /// <summary>
    /// purpose: Controls the day and night cycle.
    /// </summary>
       [UpdateInGroup(typeof(InitializationSystemGroup))]
    public class DayCycleSystem : SystemBaseSimulation
    {
        #region Private Fields

        // Used to track when the day state changes.
        private bool _previousIsDay;

        // Used to track if there is a day state change in progress.
        private bool _inChangeProcess;

        /// <summary>
        /// Shader property ID for the global night-intensity float. As ProcessDayCycleForLight
        /// writes it, 1 means full night and 0 full day.
        /// </summary>
        private static readonly int NightIntensity = Shader.PropertyToID("_NightIntensity");
        #endregion

        #region Methods

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // The system only updates once all three singletons exist, so the GetSingleton calls
            // in the other methods have data to read.
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
            RequireSingletonForUpdate<GameRunningSingleton>();
            _previousIsDay = false;
            _inChangeProcess = false;
            // Shaders start at full night until the first light update writes a computed value.
            UnityEngine.Shader.SetGlobalFloat(NightIntensity, 1);
        }

        [ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            var settings = GetSingleton<CurrentSettingsSingleton>();
            var time = GetSingleton<CurrentSessionTimeSingleton>();
            // The fraction of the current cycle decides day, so cycleLengthOffset is the day share
            // of each cycle. With dayCycleLength 600 and offset 0.5, elapsed 900 gives 1.5,
            // fraction 0.5, which is not below 0.5, so it is night.
            var isDay = math.frac(time.elapsedTime / settings.missionDifficultyConfiguration.dayNightCycleConfig
                                         .dayCycleLength) <
                        settings.missionDifficultyConfiguration.dayNightCycleConfig.cycleLengthOffset;
            // initialRun snaps the lights straight to the finished state of the current half
            // instead of animating a transition.
            RotateLightProcess(settings, time, isDay, true);
            // Seeding _previousIsDay here keeps the first update from seeing a state change that
            // did not happen.
            _previousIsDay = isDay;
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            var settings = GetSingleton<CurrentSettingsSingleton>();

            var time = GetSingleton<CurrentSessionTimeSingleton>();
            // Count of whole and partial cycles so far; its floor is passed as the day index to
            // the resource stat update.
            var elapsedCycles = time.elapsedTime / settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength;
            
            var isDay = math.frac(time.elapsedTime / settings.missionDifficultyConfiguration.dayNightCycleConfig
                                         .dayCycleLength) <
                        settings.missionDifficultyConfiguration.dayNightCycleConfig.cycleLengthOffset;

            // First check if day state has changed. If day state has changed, hold reference in _previousIsDay 
            // until state change is done, so this if will always execute while the state change is in progress plus one more time.
            // This one more execute is for making the state change from day cycle just like from the second update day cycle will be in progress.
            var isStateChanged = !Equals(isDay, _previousIsDay);
            _previousIsDay = isDay;
            if (isStateChanged || _inChangeProcess)
            {
	            RotateLightProcess(settings, time, isDay);

	            // Daily bookkeeping runs only on the night-to-day edge, so once per cycle. For
	            // example, just after elapsed 1200 with cycle 600, elapsedCycles floors to 2.
	            if (isStateChanged && isDay)
	            {
		            ResourceUtility.RunUpdateResourceStat(this, (int)math.floor(elapsedCycles));
		            GameStateUpdateTasksUtility.GetArchetypeStorage().UpdateGameState(ChangeCommandBuffer,
			            GameStateUpdateTaskType.DailyStatisticUpdate);

		            // Current totals become the last day's totals, then the current accumulators
		            // reset to defaults; the undead statistics below get the same rollover.
		            GameState.LastDayResourcesStatistic = GameState.CurrentResourcesStatistic;
		            GameState.CurrentResourcesStatisticRef.Value = new ();

		            GameState.LastDayUndeadResourcesStatistic = GameState.CurrentUndeadResourcesStatistic;
		            GameState.CurrentUndeadResourcesStatisticRef.Value = new ();

		            if (GameState.Settings.missionConfiguration.type ==
		                MissionConfiguration.MissionType.Endless)
		            {
			            UI.EndlessGameLeaderboard.UpdateData(false);
		            }
	            }
            }
        }

        [ExcludeFromDocs]
        private void RotateLightProcess(CurrentSettingsSingleton settings, CurrentSessionTimeSingleton time,
            bool isDay, bool initialRun = false)
        {
	        // Outside DayAndNight mode the visual state is pinned: DayOnly shows day and any other
	        // mode shows night, whatever the real cycle says.
	        if (settings.missionDifficultyConfiguration.dayNightCycleConfig.visualMode != DayCycleVisualMode.DayAndNight)
	        {
		        isDay = settings.missionDifficultyConfiguration.dayNightCycleConfig.visualMode ==
		                DayCycleVisualMode.DayOnly;
	        }

            // Position inside the current cycle, with elapsed time zero counted as a tiny positive
            // value.
            var timeOfDayCycle = math.max(time.elapsedTime, 0.0001f) %
                                 settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength;
            var dayLength = settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength *
                            settings.missionDifficultyConfiguration.dayNightCycleConfig.cycleLengthOffset;
            // Progress through the transition window, measured from the start of day, or from
            // dayLength at night. With cycle 600, offset 0.5 and dayNightStateChangeTime 30,
            // dayLength is 300; at cycle time 315 at night, lerp = 15/30 = 0.5. Past the window it
            // clamps to 1.
            var lerp = math.clamp(
                isDay
                    ? timeOfDayCycle / settings.missionDifficultyConfiguration.dayNightCycleConfig
                        .dayNightStateChangeTime
                    : (timeOfDayCycle - dayLength) / settings.missionDifficultyConfiguration.dayNightCycleConfig
                        .dayNightStateChangeTime, -1, 1);

            if (initialRun || settings.missionDifficultyConfiguration.dayNightCycleConfig.visualMode !=
	            DayCycleVisualMode.DayAndNight)
            {
                // A first run or a pinned visual mode skips the transition and uses the finished
                // state.
                lerp = 1;
            }
            
            var ecbSystem = ChangeBufferSystem;
            // An audio task is queued on a new entity on each call. Its value runs from 0 at full
            // day to 1 at full night, e.g. 0.5 halfway into dusk.
            var ecb = ecbSystem.CreateCommandBuffer();
            var entityManager = ecb.CreateEntity();
            ecb.AddComponent(entityManager,
	            new AmbientParameterChangeAudioTask { parameter = 0, value = isDay ? (1 - lerp) : lerp });

            Entities
                .WithAll<Light>()
                .WithoutBurst()
                .ForEach((Light lightData, ref Rotation rotationData) =>
                {
                    // Set for each light so the next update calls again; it is cleared below once
                    // the cycle time is outside both windows. With no Light entities the flag
                    // keeps its previous value.
                    _inChangeProcess = true;
                    var day = settings.missionDifficultyConfiguration.dayNightCycleConfig.dayLightIntensity;
                    var night = settings.missionDifficultyConfiguration.dayNightCycleConfig.nightLightIntensity;
                    // Finished means past the first dayNightStateChangeTime seconds of day but
                    // before dayLength, or past the same window after dayLength.
                    var isChangeFinished =
                        timeOfDayCycle < dayLength &&
                        timeOfDayCycle > settings.missionDifficultyConfiguration.dayNightCycleConfig.dayNightStateChangeTime ||
                        timeOfDayCycle > dayLength + settings.missionDifficultyConfiguration.dayNightCycleConfig.dayNightStateChangeTime;
                    if (initialRun || isChangeFinished)
                    {
                        _inChangeProcess = false;
                        if (!initialRun)
                        {
                            // Once finished, the light is left untouched and OnUpdateSimulation
                            // stops calling until the next switch.
                            return;
                        }
                    }

                    ProcessDayCycleForLight(lerp, day, night, isDay, settings, lightData, ref time,
                        ref rotationData);
                    // Writes back the nightIntensity that ProcessDayCycleForLight stored in the
                    // copied time singleton.
                    SetSingleton(time);
                }).Run();
        }

        // Rotate the light and set the lights in the day cycle.
        private static void ProcessDayCycleForLight(float lerp, float day, float night, bool isDay,
            CurrentSettingsSingleton settings, Light lightData, ref CurrentSessionTimeSingleton time,
            ref Rotation rotationData)
        {
            var angle = 90f;
            var angleMax = 180f;
            // currentAngleMax sweeps from 180 down to 0 as lerp goes from 0 to 1, shifted by
            // sunDayAngle; negative results wrap by 180 and count as night. With sunDayAngle 20,
            // lerp 1 gives -20, which wraps to 160, and lerp 0.5 gives 70.
            var currentAngleMax = math.lerp(angleMax, 0f, lerp) -
                                  settings.missionDifficultyConfiguration.dayNightCycleConfig.sunDayAngle;
            var isNight = currentAngleMax < 0;
            if (isNight)
            {
                currentAngleMax += angleMax;
            }

            var shader = 0f;
            quaternion quatPitch, quatYaw;
            if (isDay)
            {
                // In the wrapped range the daytime interpolator is 1. Outside it, the
                // interpolator grows toward 1 as currentAngleMax shrinks toward 0. The
                // clamp keeps the values used for intensity, shadows and ambient colour between
                // the night and day settings.
                var interpolator = !isNight
                    ? (1.0f - currentAngleMax / (angleMax - settings.missionDifficultyConfiguration.dayNightCycleConfig.sunDayAngle))
                    : 1;
                interpolator = math.clamp(interpolator, 0, 1);
                lightData.intensity = math.lerp(night, day, interpolator);
                shader = math.lerp(1, 0, interpolator);
                lightData.shadowStrength = math.lerp(
                    settings.missionDifficultyConfiguration.dayNightCycleConfig.minShadowIntensity,
                    settings.missionDifficultyConfiguration.dayNightCycleConfig.maxShadowIntensity, interpolator);
                RenderSettings.ambientLight =
                    math.lerp(
                        settings.missionDifficultyConfiguration.dayNightCycleConfig.nightAmbientColor.ToFloat4(),
                        settings.missionDifficultyConfiguration.dayNightCycleConfig.dayAmbientColor.ToFloat4(),
                        interpolator).ToColor();
            }
            else
            {
                // Mirror of the day branch. With lerp 0.5 and sunDayAngle 20 the interpolator is 1
                // - 70/160 = 0.5625. That moves intensity, shadow strength and ambient colour that
                // far from their day values toward night, and sets the shader value to 0.5625.
                var interpolator = !isNight 
                    ? (1.0f - currentAngleMax / (angleMax - settings.missionDifficultyConfiguration.dayNightCycleConfig.sunDayAngle))
                    : (1);
                interpolator = math.clamp(interpolator, 0, 1);
                lightData.intensity = math.lerp(day, night, interpolator);
                shader = math.lerp(0, 1, interpolator);
                lightData.shadowStrength = math.lerp(
                    settings.missionDifficultyConfiguration.dayNightCycleConfig.maxShadowIntensity,
                    settings.missionDifficultyConfiguration.dayNightCycleConfig.minShadowIntensity, interpolator);
                RenderSettings.ambientLight =
                    math.lerp(
                        settings.missionDifficultyConfiguration.dayNightCycleConfig.dayAmbientColor.ToFloat4(),
                        settings.missionDifficultyConfiguration.dayNightCycleConfig.nightAmbientColor.ToFloat4(),
                        interpolator).ToColor();
            }

            
            // Kept in the time singleton, which the caller writes back, and pushed to all shaders
            // as a global.
            time.nightIntensity = shader;
            UnityEngine.Shader.SetGlobalFloat(NightIntensity, (time.nightIntensity));

            var orbitAngle = settings.missionDifficultyConfiguration.dayNightCycleConfig.sunOrbitAngle;
            var pitch = currentAngleMax - settings.missionDifficultyConfiguration.dayNightCycleConfig.sunOrbitAngleOffset;
                                 
            // Base orientation: a fixed 90 degree turn about Y combined with the configured orbit
            // tilt about Z.
            quatPitch = quaternion.Euler(0, math.radians(angle), 0, math.RotationOrder.ZXY);
            quatYaw = quaternion.Euler(0f, 0, math.radians(orbitAngle), math.RotationOrder.ZXY);
            rotationData.Value = math.mul(quatPitch, quatYaw);

            // The pitch about X follows the sweep angle minus sunOrbitAngleOffset, so the light
            // moves along its arc as currentAngleMax changes.
            quatPitch = quaternion.Euler(math.radians(pitch), 0f, 0, math.RotationOrder.ZXY);
            rotationData.Value = math.mul(rotationData.Value, quatPitch);
        }

        #endregion
    }
}
