using Components.SingletonComponents;
using Systems.GameStateSystems;
using Tests.Support;
using Unity.Transforms;
using Xunit;

namespace Tests
{
    // 3.23 Day/night: the session clock against the mission's day/night cycle turns the sun (a Light entity), sets the
    // night intensity the shaders read, and at each dawn files the day's statistics.
    public class DayNightTests : SessionTest
    {
        private readonly UnityEngine.Light _sun;

        public DayNightTests()
        {
            var common = MatchSettings.Common();
            var cycle = common.endlessMissions[0].difficulties[0].dayNightCycleConfig;
            cycle.dayCycleLength = 1f;
            cycle.cycleLengthOffset = 0.5f;
            cycle.dayNightStateChangeTime = 0.1f;
            cycle.sunDayAngle = 30f;
            cycle.dayLightIntensity = 1f;
            cycle.nightLightIntensity = 0.2f;
            _sun = new UnityEngine.GameObject("Sun").AddComponent<UnityEngine.Light>();
            var sun = EntityManager.CreateEntity(typeof(Rotation));
            EntityManager.AddComponentObject(sun, _sun);
            StartSession(common);
        }

        [Fact]
        public void NightFallsOnTheSunAndTheDawnFilesTheDaysStatistics()
        {
            Assert.True(Singleton<CurrentSessionTimeSingleton>().nightIntensity < 1f);

            // Into the night, past its change time (60 frames a second).
            RunFrames(40);
            Assert.Equal(1f, Singleton<CurrentSessionTimeSingleton>().nightIntensity);
            Assert.Equal(0.2f, _sun.intensity, 3);

            var statistic = GameState.CurrentResourcesStatisticRef.Value;
            statistic.wood = 17;
            GameState.CurrentResourcesStatisticRef.Value = statistic;
            RunFrames(30);
            Assert.Equal(17, GameState.LastDayResourcesStatistic.wood);
            Assert.Equal(0, GameState.CurrentResourcesStatistic.wood);
            Assert.True(Singleton<CurrentSessionTimeSingleton>().nightIntensity < 1f);
        }
    }
}
