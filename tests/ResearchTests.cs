using System.Linq;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using UI.Research;
using Xunit;

namespace Tests
{
    // 3.20 Research: the HUD's research button opens the research window, a click on a research's node starts it (the
    // research system takes its price), and it completes after its time of the session.
    public class ResearchTests : RunningMatchTest
    {
        [Fact]
        public void AResearchClickedInTheResearchWindowIsPaidForAndCompletesAfterItsTime()
        {
            StartMatch();
            Play();
            var research = Settings.missionDifficultyConfiguration.researchConfig.researches[0].researchSetting;
            var container = EntityManager.CreateEntityQuery(typeof(ResearchContainerSingleton)).GetSingleton<ResearchContainerSingleton>().Container;
            var wood = Singleton<CurrentWood>().CurrentAmount();
            PlayerAction(PlayerActionType.ResearchPanel);
            RunFrames(2);
            Assert.True(GameState.UIState.researchWindowOpened);

            UnityEngine.Object.FindObjectsOfType<ResearchItemBehaviour>().Single(node => node.researchId == research.id).button.onClick.Invoke();
            RunFrames(2);
            PlayerAction(PlayerActionType.ResearchPanel);
            RunFrames(2);
            Assert.False(GameState.UIState.researchWindowOpened);
            Assert.Equal(research.id, container.CurrentResearchId.Value);
            Assert.Equal(wood - research.price.woodPrice, Singleton<CurrentWood>().CurrentAmount());

            RunUntilSecond(Now + research.researchTime + 1f);
            Assert.True(container.CompleteResearches.Contains(research.id), Logged);
            Assert.Equal(-1, container.CurrentResearchId.Value);
        }
    }
}
