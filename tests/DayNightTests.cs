using Components.SingletonComponents;
using UnityEngine;
using Xunit;

namespace Tests
{
    // 3.23 Day/night: the session clock against the mission's day/night cycle turns scene 3's sun: bright at the start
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
    }
}
