using System.Linq;
using Components;
using Components.RawComponents;
using ScriptableObjectDefinitions;
using Systems;
using Unity.Entities;
using Xunit;

namespace Tests
{
    // Disasters: the mission's disaster schedule against the session clock starts a disaster (the current
    // disaster the HUD's disaster circle and the disaster systems read); the deadly cold chills the citizens without
    // skins at the day's start it holds, and its end warms them again.
    public class DisasterTests : RunningMatchTest
    {
        [Fact]
        public void TheMissionsDeadlyColdChillsTheCitizensAtTheDaysStartAndEndsAfterItsDuration()
        {
            StartMatch();
            var disaster = Settings.missionDifficultyConfiguration.optionalDisastersConfig.disasters.Single();
            var day = Settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength;
            // The living citizens that are cold (the dead keep what they died with).
            var cold = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<Citizen>(), ComponentType.ReadOnly<Cold>(), ComponentType.Exclude<Dead>(),
                ComponentType.Exclude<DelayedDestroy>());
            Play();
            RunUntilSecond(disaster.startTime - 1f);
            Assert.False(Has<CurrentDisasterSingleton>());

            RunUntilSecond(disaster.startTime + 1f);
            Assert.Equal(DisasterType.DeadlyCold, Singleton<CurrentDisasterSingleton>().type);
            Assert.True(cold.IsEmpty);

            RunUntilSecond(day + 2f);
            Assert.False(cold.IsEmpty, "no citizen chilled at the day's start\n" + Logged);

            RunUntilSecond(disaster.startTime + disaster.duration + 1f);
            Assert.False(Has<CurrentDisasterSingleton>());
            Assert.True(cold.IsEmpty);
            Assert.DoesNotContain("DeadlyCold", Logged);
        }
    }
}
