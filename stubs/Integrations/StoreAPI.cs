// Stand-in for the studio's store integration facade (.Integrations.Runtime): the store is an outside service that is not rebuilt, so it is never ready and no achievement is unlocked.
namespace Door407.Integrations.Runtime
{
    public static class StoreAPI
    {
        /// <summary>The game is built with a store integration.</summary>
        public static bool IntegrationEnabledInProject => true;

        /// <summary>No store client is running, so the integration never becomes ready.</summary>
        public static bool IntegrationEnabledAndReady => false;

        public static StatsAndAchievementsService StatsAndAchievements { get; } = new StatsAndAchievementsService();
    }

    /// <summary>Achievements as the store reports them: without a store, none is unlocked and unlocking is refused.</summary>
    public sealed class StatsAndAchievementsService
    {
        public bool AchievementUnlocked(string achievementId)
        {
            return false;
        }

        public void UnlockAchievement(string achievementId)
        {
        }
    }
}
