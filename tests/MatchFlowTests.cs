using System.Linq;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using UI.HelpersStorage;
using Utility;
using Xunit;

namespace Tests
{
    // Starting, leaving and restarting a match (jobs 1.6-1.8).
    public class MatchFlowTests : MatchTest
    {
        // 1.8: the in-game menu's quit to menu, confirmed, unloads the match (scene 5) and opens the main menu
        // (scene 1): the match's entities are gone, the boot data stays.
        [Fact]
        public void QuitToMenuUnloadsTheMatchAndOpensTheMainMenu()
        {
            var menu = StartMatch();
            Scenes.Clear();

            menu.ConfirmQuitToMenu();
            Confirm(Field<ConfirmWindow>(menu, "confirmWindow"));
            RunUntilMenu();

            Assert.Equal(new[] { 5, 1 }, Scenes);
            foreach (var type in new[] { typeof(GameRunningSingleton), typeof(CurrentSettingsSingleton), typeof(GlobalMapFriendlySingleton),
                         typeof(CurrentMoney), typeof(CurrentSessionTimeSingleton), typeof(BeginGameWorldUnloadingSingleton) })
                Assert.True(EntityManager.GetOrCacheQuery(type).IsEmpty, type.Name);
            Assert.False(EntityManager.GetOrCacheQuery(typeof(DefaultSettingsSingleton)).IsEmpty);
            Assert.False(EntityManager.GetOrCacheQuery(typeof(PrefabsMapSingleton)).IsEmpty);
        }

        // 1.8: a restart, confirmed, goes through the unloading scene to the loading scene and runs the same mission
        // again.
        [Fact]
        public void ARestartReloadsTheSameMission()
        {
            var menu = StartMatch();
            int mission = EntityManager.GetObjectSingleton<CurrentSettingsSingleton>().missionConfiguration.missionId;
            Scenes.Clear();

            menu.ConfirmRestart();
            Confirm(Field<ConfirmWindow>(menu, "confirmWindow"));
            Assert.False(Running);
            RunUntilMatch();

            Assert.Equal(new[] { 5, 2, 3 }, Scenes.Take(3));
            Assert.Equal(mission, EntityManager.GetObjectSingleton<CurrentSettingsSingleton>().missionConfiguration.missionId);
            Assert.True(EntityManager.GetOrCacheQuery(typeof(RestartData)).IsEmpty);
            Assert.Equal(1, EntityManager.GetOrCacheQuery(typeof(GlobalMapFriendlySingleton)).CalculateEntityCount());
            Assert.True(InGameMenu() != menu);
        }
    }
}
