// Stand-in for the studio's store integration facade (.Integrations.Runtime): the store is an outside service that is not rebuilt, so it is not ready and unlocks nothing until a caller (a test) says a store client is ready; then it keeps the achievements unlocked.
using System.Collections.Generic;

namespace Door407.Integrations.Runtime
{
    public static class StoreAPI
    {
        private static bool _ready;

        /// <summary>The game is built with a store integration.</summary>
        public static bool IntegrationEnabledInProject => true;

        /// <summary>True only while a store client is ready, through <see cref="SetReady"/>.</summary>
        public static bool IntegrationEnabledAndReady => _ready;

        public static StatsAndAchievementsService StatsAndAchievements { get; } = new StatsAndAchievementsService();

        /// <summary>Makes the store ready as if its client were logged in, or not ready, dropping what it unlocked.</summary>
        public static void SetReady(bool ready)
        {
            _ready = ready;
            if (!ready)
            {
                StatsAndAchievements.Clear();
            }
        }
    }

    /// <summary>Achievements as the store reports them: while the store is not ready, none is unlocked and unlocking is refused.</summary>
    public sealed class StatsAndAchievementsService
    {
        private readonly HashSet<string> _unlocked = new HashSet<string>();

        public bool AchievementUnlocked(string achievementId)
        {
            return _unlocked.Contains(achievementId);
        }

        public void UnlockAchievement(string achievementId)
        {
            if (StoreAPI.IntegrationEnabledAndReady)
            {
                _unlocked.Add(achievementId);
            }
        }

        internal void Clear()
        {
            _unlocked.Clear();
        }
    }
}
