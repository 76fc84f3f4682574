using System.Linq;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using UI.Research;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

namespace Tests
{
    // Research: the school selected with a click, its grid's research cell opens the research window, a click on a
    // research's node starts it (the research system takes its price), Escape closes the window, and the research
    // completes after its time of the session (at the HUD's third speed).
    public class ResearchTests : PlayTest
    {
        private float Now => Singleton<CurrentSessionTimeSingleton>().elapsedTime;

        [Fact]
        public void AResearchClickedInTheSchoolsResearchWindowIsPaidForAndCompletesAfterItsTime()
        {
            StartMatch();
            Hud.Click("_thirdSpeed");
            var research = GameState.Settings.missionDifficultyConfiguration.researchConfig.researches[0].researchSetting;
            var container = EntityManager.CreateEntityQuery(typeof(ResearchContainerSingleton)).GetSingleton<ResearchContainerSingleton>().Container;
            var wood = Singleton<CurrentWood>().CurrentAmount();
            OpenResearchWindow();

            ClickNode(research.id);
            RunFrames(2);
            Press(KeyCode.Escape);
            Assert.False(GameState.UIState.researchWindowOpened);
            Assert.Equal(research.id, container.CurrentResearchId.Value);
            Assert.Equal(wood - research.price.woodPrice, Singleton<CurrentWood>().CurrentAmount());

            var end = Now + research.researchTime + 1f;
            for (int i = 0; i < 6000 && Now < end; i++)
                RunFrames();
            Assert.True(container.CompleteResearches.Contains(research.id), Logged);
            Assert.Equal(-1, container.CurrentResearchId.Value);
        }

        // A second node clicked the frame after the first, before the window shows the first as started: the started
        // research is kept and goes on from the progress it has made.
        [Fact]
        public void ANodeClickedRightAfterAnotherLeavesTheStartedResearchAndItsProgress()
        {
            StartMatch();
            var researches = GameState.Settings.missionDifficultyConfiguration.researchConfig.researches
                .Select(item => item.researchSetting).Where(setting => setting.parentId < 0).ToArray();
            var container = EntityManager.CreateEntityQuery(typeof(ResearchContainerSingleton)).GetSingleton<ResearchContainerSingleton>().Container;
            OpenResearchWindow();

            ClickNode(researches[1].id);
            RunFrames();
            ClickNode(researches[0].id);
            RunFrames();
            Assert.Equal(researches[1].id, container.CurrentResearchId.Value);
            Assert.True(container.ResearchProgress.Value > 0f, Logged);
        }

        // The school, south-west of the town hall, brought on the screen with the arrow keys, clicked, and its grid's
        // research cell pressed.
        private void OpenResearchWindow()
        {
            foreach (var key in new[] { KeyCode.DownArrow, KeyCode.LeftArrow })
            {
                UnityStubs.PlayerHost.SetKey(key, true);
                RunFrames(30);
                UnityStubs.PlayerHost.SetKey(key, false);
            }
            RunFrames(30);
            Click(new float2(-24f, -12f));
            PressGridKey(PlayerActionType.ResearchPanel, -1);
            Assert.True(GameState.UIState.researchWindowOpened);
        }

        private static void ClickNode(int researchId) =>
            Object.FindObjectsOfType<ResearchItemBehaviour>().Single(node => node.researchId == researchId).button.onClick.Invoke();
    }
}
