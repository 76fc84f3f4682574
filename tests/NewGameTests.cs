using System.Linq;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using UI.HelpersStorage;
using UI.MainMenuScripts;
using Utility.EnumsStorage;
using Xunit;

namespace Tests
{
    public class NewGameTests : GameTest
    {
        [Fact]
        public void ANewGameFromTheMenuGeneratesTheMapAndRunsTheMatch()
        {
            Assert.True(NewGame.Start(World));

            var map = EntityManager.GetComponentData<GlobalMapFriendlySingleton>(
                EntityManager.CreateEntityQuery(typeof(GlobalMapFriendlySingleton)).GetSingletonEntity()).Container;
            Assert.True(map.FullCellMap.Length > 0);
            Assert.Contains(map.FullCellMap.ToArray(), cell => (cell & GlobalMapCellFlags.Walkable) != 0);
        }

        [Fact]
        public void QuitToMenuFromTheInGameMenuUnloadsTheMatchAndReturnsToTheMainMenu()
        {
            Assert.True(NewGame.Start(World));

            MainMenu.Instance.ConfirmQuitToMenu();
            var confirm = UnityEngine.Object.FindObjectOfType<ConfirmWindow>();
            ((UnityEngine.UI.Button)typeof(ConfirmWindow).GetField("_confirmButton",
                global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance).GetValue(confirm)).onClick.Invoke();
            for (int i = 0; i < 600 && (MainMenu.Instance == null || MainMenu.Instance.inGame); i++)
                RunFrames();

            Assert.False(MainMenu.Instance.inGame);
            Assert.True(EntityManager.CreateEntityQuery(typeof(GameRunningSingleton)).IsEmpty);
            Assert.True(EntityManager.CreateEntityQuery(typeof(GlobalMapFriendlySingleton)).IsEmpty);
        }
    }
}
