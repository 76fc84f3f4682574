using Components.RawComponents;
using Components.SingletonComponents;
using Door407.Integrations.Runtime;
using Systems;
using Xunit;

namespace Tests
{
    // 4.x: the outside services a match talks to, each through its stand-in.
    public class IntegrationTests : RunningMatchTest
    {
        // 4.3: the store is never ready, so the game's check stays in force: the achievements system keeps waiting
        // (it stays enabled), makes no achievements data and consumes no trigger, and nothing is unlocked.
        [Fact]
        public void WithTheStoreNotReadyNoAchievementIsTracked()
        {
            StartMatch();
            EntityManager.CreateEntity(typeof(GoldPickedAchievementTrigger));
            RunFrames(10);

            Assert.True(System<SteamIntegrationSystem>().Enabled);
            Assert.False(Has<AchievementsDataSingleton>());
            Assert.True(Has<GoldPickedAchievementTrigger>());
        }

        // 4.2: Twitch connects only when the player (here a test) connects it; a match without a connection switches
        // the Twitch system off for the mission at its start: no poll is set up and nothing is spawned.
        [Fact]
        public void WithoutATwitchConnectionTheMatchSwitchesTwitchOff()
        {
            TwitchAPI.Disconnect();
            StartMatch();

            Assert.False(System<TwitchIntegrationSystem>().Enabled);
            Assert.False(Has<TwitchPollSingleton>());
        }
    }
}
