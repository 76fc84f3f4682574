using System.Linq;
using ScriptableObjectDefinitions;
using Systems;
using Xunit;

namespace Tests
{
    // 3.24 Disasters: the mission's disaster schedule against the session clock starts a disaster (the current
    // disaster the HUD's disaster circle and the disaster systems read) and ends it after its duration.
    public class DisasterTests : RunningMatchTest
    {
        [Fact]
        public void TheMissionsDisasterStartsAtItsTimeAndEndsAfterItsDuration()
        {
            StartMatch();
            var disaster = Settings.missionDifficultyConfiguration.optionalDisastersConfig.disasters.Single();
            Play();
            RunUntilSecond(disaster.startTime - 1f);
            Assert.False(Has<CurrentDisasterSingleton>());

            RunUntilSecond(disaster.startTime + 1f);
            Assert.Equal(disaster.type, Singleton<CurrentDisasterSingleton>().type);

            RunUntilSecond(disaster.startTime + disaster.duration + 1f);
            Assert.False(Has<CurrentDisasterSingleton>());
            Assert.DoesNotContain("DeadlyCold", Logged);
        }
    }
}
