using Components.SingletonComponents;
using RenderFeature;
using Systems.WeatherSystems;
using UnityEngine;
using Utility;
using Xunit;

namespace Tests
{
    // Day/night: the session clock against the mission's day/night cycle turns scene 3's sun: bright at the start
    // of the day, dimmed with the night intensity the shaders read once the day part of the cycle is over.
    public class DayNightTests : RunningMatchTest
    {
        [Fact]
        public void TheSunIsBrightByDayAndNightFallsAfterTheDayPartOfTheCycle()
        {
            StartMatch();
            var cycle = Settings.missionDifficultyConfiguration.dayNightCycleConfig;
            var sun = EntityManager.GetComponentObject<Light>(EntityManager.CreateEntityQuery(typeof(Light)).GetSingletonEntity());
            Assert.Equal(cycle.dayLightIntensity, sun.intensity);
            Assert.Equal(0f, Singleton<CurrentSessionTimeSingleton>().nightIntensity);

            Play();
            RunUntilSecond(cycle.dayCycleLength * cycle.cycleLengthOffset + cycle.dayNightStateChangeTime + 1f);

            Assert.Equal(1f, Singleton<CurrentSessionTimeSingleton>().nightIntensity);
            Assert.Equal(cycle.nightLightIntensity, sun.intensity, 3);
        }

        // Day/night: at the next day's start the sun brightens through the change time, from the night's
        // intensity towards the day's, instead of keeping the night's intensity for the first half of it.
        [Fact]
        public void AtTheNextDaysStartTheSunBrightensThroughTheChangeTime()
        {
            StartMatch();
            var cycle = Settings.missionDifficultyConfiguration.dayNightCycleConfig;
            var sun = EntityManager.GetComponentObject<Light>(EntityManager.CreateEntityQuery(typeof(Light)).GetSingletonEntity());

            Play();
            RunUntilSecond(cycle.dayCycleLength + cycle.dayNightStateChangeTime * 0.2f);

            Assert.InRange(sun.intensity, cycle.nightLightIntensity + 0.1f, cycle.dayLightIntensity - 0.1f);
        }

        // Weather: the mission's weather turns the wind on (its strength in the settings' range, its time running on
        // with the match for the shaders) and the precipitation's render feature.
        [Fact]
        public void TheMissionsWindBlowsAndItsPrecipitationIsOn()
        {
            StartMatch();
            var weather = Settings.missionDifficultyConfiguration.weatherConfig;
            var windTime = Shader.GetGlobalFloat("_WindTime");
            Play();
            RunUntilSecond(20f);

            Assert.True(System<WindSystem>().Enabled);
            Assert.True(Shader.GetGlobalFloat("_WindTime") > windTime);
            Assert.InRange(Shader.GetGlobalVector("_WindCurrentData").w, weather.windMinimumSpeed, weather.windMaximumSpeed);
            Assert.True(RenderFeatureUtilities.TryGetRenderFeature(out PrecipitationRenderFeature precipitation));
            Assert.True(precipitation.isActive);
        }
    }
}
