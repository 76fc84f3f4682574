using System.Linq;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using UI;
using UI.MainMenuScripts;
using Unity.Mathematics;
using Utility.EnumsStorage;
using Xunit;

namespace Tests
{
    // Mission targets and the end screens: mission 0 is won when its wave is destroyed. The player, at the
    // third speed, builds a barracks east of the town hall, where the wave comes from, and trains archers there with the
    // command grid's keys; they kill the wave with their arrows;
    // the win screen shows, the player's Escape (the default keys' cancel) leaves it, and the main menu is back with
    // the campaign map open on the mission won, where the next mission's flag is revealed.
    public class MissionTargetsTests : PlayTest
    {
        private void RunUntil(System.Func<bool> done, int frames)
        {
            for (int i = 0; i < frames && !done(); i++)
                RunFrames();
            Assert.True(done(), Logged);
        }

        [Fact]
        public void DestroyingTheWaveWinsTheMissionAndTheWinScreenLeadsBackToTheMenu()
        {
            StartMatch();
            Hud.Click("_thirdSpeed");
            var place = new float2(16f, 0f);
            OrderBuilding(104, place);
            Click(place, 1);
            var barracks = SingletonEntity<Barraks>();
            RunUntil(() => !EntityManager.HasComponent<InConstruction>(barracks), 600);
            Click(place);
            for (int i = 0; i < 3; i++)
                PressGridKey(PlayerActionType.StartTrainUnit, 301);
            Assert.Equal(0, Count(typeof(WinLoseSingleton)));

            var arrows = EntityManager.CreateEntityQuery(typeof(ProjectileFlyData));
            var flown = false;
            // Until an arrow has flown and the mission is won.
            RunUntil(() => (flown |= !arrows.IsEmpty) && Count(typeof(WinLoseSingleton)) > 0, 3000);
            Assert.True(Singleton<WinLoseSingleton>().isWin, Logged);
            RunUntil(() => GameState.UIState.winLosePanelOpened, 120);
            Assert.Contains(100, Profiles.CurrentProfileData.completedMissionIds);

            Press(UnityEngine.KeyCode.Escape);
            RunUntil(() => MainMenu.Instance != null && !MainMenu.Instance.inGame, 600);
            RunFrames(5);
            var map = UnityEngine.Object.FindObjectOfType<CampaignMap>();
            Assert.True(map.Active);

            // The next mission's flag, the campaign's cutscene-only mission, is revealed; clicked with its difficulty,
            // it plays its cutscene (three seconds) over the menu; Escape held a second skips it, and the mission is marked
            // complete, the campaign map open again.
            RunFrames(90);
            MenuTest.Click(map.GetComponentsInChildren<MissionFlag>().Single(flag => flag.missionId == 101));
            MenuTest.Click(map.GetComponentsInChildren<UnityEngine.UI.Button>().Single(button => button.name == "Difficulty"));
            RunFrames(5);
            Assert.True(CutScene.InPlay);
            UnityStubs.PlayerHost.SetKey(UnityEngine.KeyCode.Escape, true);
            RunFrames(120);
            UnityStubs.PlayerHost.SetKey(UnityEngine.KeyCode.Escape, false);
            Assert.False(CutScene.InPlay);
            Assert.Contains(101, Profiles.CurrentProfileData.completedMissionIds);
            Assert.True(map.Active);
            Assert.DoesNotContain("Exception", Logged);
        }
    }
}
