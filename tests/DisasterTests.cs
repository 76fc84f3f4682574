using ScriptableObjectDefinitions;
using Systems;
using Tests.Support;
using Xunit;

namespace Tests
{
    // 3.24 Disasters: the mission's disaster schedule against the session clock starts a disaster (the current
    // disaster the HUD's disaster circle and the disaster systems read) and ends it after its duration.
    public class DisasterTests : SessionTest
    {
        private void Start(bool repeat)
        {
            var common = MatchSettings.Common();
            var disasters = ScriptableObject<DisastersConfig>();
            disasters.disasters = new[]
            {
                new Disaster { type = DisasterType.DeadlyCold, startTime = 0.5f, duration = 0.5f, repeat = repeat, repeatInterval = 0.5f }
            };
            common.endlessMissions[0].difficulties[0].optionalDisastersConfig = disasters;
            StartSession(common);
        }

        private static T ScriptableObject<T>() where T : UnityEngine.ScriptableObject => UnityEngine.ScriptableObject.CreateInstance<T>();

        private bool Current(out CurrentDisasterSingleton disaster)
        {
            disaster = HasSingleton<CurrentDisasterSingleton>() ? Singleton<CurrentDisasterSingleton>() : default;
            return HasSingleton<CurrentDisasterSingleton>();
        }

        // 60 frames a second; the session has run a few frames when it starts.
        private void RunUntilSecond(float second)
        {
            while (Singleton<Components.SingletonComponents.CurrentSessionTimeSingleton>().elapsedTime < second)
                RunFrames(1);
        }

        [Fact]
        public void AScheduledDisasterStartsAtItsTimeAndEndsAfterItsDuration()
        {
            Start(repeat: false);
            Assert.False(Current(out _));

            RunUntilSecond(0.6f);
            Assert.True(Current(out var disaster));
            Assert.Equal(DisasterType.DeadlyCold, disaster.type);

            RunUntilSecond(1.1f);
            Assert.False(Current(out _));
            RunUntilSecond(2.6f);
            Assert.False(Current(out _));
        }

        [Fact]
        public void ARepeatingDisasterComesBackAfterItsInterval()
        {
            Start(repeat: true);
            RunUntilSecond(1.2f);
            Assert.False(Current(out _));
            RunUntilSecond(1.6f);
            Assert.True(Current(out _));
        }
    }
}
