using System.Linq;
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using UI.HelpersStorage;
using UI.MainMenuScripts;
using Unity.Entities;
using Utility.EnumsStorage;
using Xunit;

namespace Tests
{
    public class NewGameTests : Support.ArmyTest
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

        // Mission 0's start cutscene (a blank timeline) plays over the new match and ends, before its world is shown.
        [Fact]
        public void TheMissionsStartCutscenePlaysAndEnds()
        {
            Assert.True(NewGame.Start(World));

            var cutScene = UnityEngine.Object.FindObjectOfType<CutScene>(true);
            var director = (UnityEngine.Playables.PlayableDirector)typeof(CutScene).GetField("_playableDirector",
                global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance).GetValue(cutScene);
            Assert.Equal("Timelines/Blank", director.playableAsset.name);
            Assert.False(CutScene.InPlay);
            Assert.False(Systems.GameStateSystems.GameState.UIState.cutsceneIsPlaying);
        }

        // And no string the menus, the loading and the HUD look up on the way is missing from its table (the game
        // logs each one missing), nor those of the garrison's skill button once a swordsman is clicked.
        [Fact]
        public void ANewGameSpawnsTheTownHallAndTheStartingCitizens()
        {
            StartMatch();
            RunFrames(30);

            Assert.Equal(1, EntityManager.CreateEntityQuery(typeof(TownHall), typeof(BuildingBase)).CalculateEntityCount());
            Assert.True(EntityManager.CreateEntityQuery(typeof(Citizen)).CalculateEntityCount() > 0);
            SelectASwordsman();
            Assert.DoesNotContain("has no key", Output);
        }

        [Fact]
        public void QuitToMenuFromTheInGameMenuUnloadsTheMatchAndReturnsToTheMainMenu()
        {
            Assert.True(NewGame.Start(World));
            // The match camera's companion object (conversion's copy of its GameObject) goes with the match.
            var camera = EntityManager.GetComponentObject<UnityEngine.Camera>(EntityManager
                .CreateEntityQuery(typeof(MainCameraRoot)).GetSingleton<MainCameraRoot>().camera);

            MainMenu.Instance.ConfirmQuitToMenu();
            var confirm = UnityEngine.Object.FindObjectOfType<ConfirmWindow>();
            ((UnityEngine.UI.Button)typeof(ConfirmWindow).GetField("_confirmButton",
                global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance).GetValue(confirm)).onClick.Invoke();
            for (int i = 0; i < 600 && (MainMenu.Instance == null || MainMenu.Instance.inGame); i++)
                RunFrames();

            Assert.False(MainMenu.Instance.inGame);
            Assert.True(EntityManager.CreateEntityQuery(typeof(GameRunningSingleton)).IsEmpty);
            Assert.True(EntityManager.CreateEntityQuery(typeof(GlobalMapFriendlySingleton)).IsEmpty);
            Assert.True(camera == null);
        }
    }
}
