using Components.Commands;
using Components.Commands.ResearchCommands;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.Structs;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Structs;
using Systems.InputSystems.PlayerActionGroups;
using Tests.Support;
using Unity.Entities;
using Utility.NativeContainers;
using Xunit;

namespace Tests
{
    // 3.20 Research: the research window's run button becomes a RunResearchCommand with the research's id; the research
    // system checks its price, advances it by the session's time and completes it.
    public class ResearchTests : SessionTest
    {
        private const int Masonry = 5, Smithing = 6, School = 30;

        public ResearchTests()
        {
            var common = MatchSettings.Common();
            var difficulty = common.endlessMissions[0].difficulties[0];
            difficulty.researchConfig.researches = new[] { Asset.New<ResearchItem>(), Asset.New<ResearchItem>() };
            difficulty.researchConfig.researches[0].researchSetting = new ResearchSetting
            {
                id = Masonry, parentId = -1, ownerObjectId = School, researchTime = 1f, price = new PriceBaseData { woodPrice = 100 }
            };
            difficulty.researchConfig.researches[1].researchSetting = new ResearchSetting
            {
                id = Smithing, parentId = -1, ownerObjectId = School, researchTime = 1f, price = new PriceBaseData { woodPrice = 200 }
            };
            difficulty.playerInitialDataConfig.wood = 150;
            // The school that owns the researches stands from the start.
            difficulty.mapGenerator.data.initialMapObjects.Add(new MapObjectSpawn { placement = new MapObjectPlacement { objectId = School } });
            StartSession(common);
            // The research window is open (ResearchPanel), where the research buttons are.
            Systems.GameStateSystems.GameState.UIState.researchWindowOpened = true;
        }

        protected override void AddPrefabs() => AddPrefab(School);

        private ResearchContainer Research => EntityManager.CreateEntityQuery(typeof(ResearchContainerSingleton)).GetSingleton<ResearchContainerSingleton>().Container;

        [Fact]
        public void ARunResearchCompletesAfterItsTime()
        {
            Act(PlayerActionType.RunResearch, Masonry);
            Assert.Equal(Masonry, Research.CurrentResearchId.Value);

            RunFrames(70);
            Assert.True(Research.CompleteResearches.Contains(Masonry));
            Assert.Equal(-1, Research.CurrentResearchId.Value);
        }

        [Fact]
        public void AResearchUnderWayIsNotReplacedAndOneBeyondTheResourcesDoesNotStart()
        {
            Act(PlayerActionType.RunResearch, Masonry);
            RunFrames(5);
            Act(PlayerActionType.RunResearch, Smithing);
            Assert.Equal(Masonry, Research.CurrentResearchId.Value);
            Assert.True(Research.ResearchProgress.Value > 0f);

            Act(PlayerActionType.CloseResearch, -1);
            Assert.Equal(-1, Research.CurrentResearchId.Value);
            Act(PlayerActionType.RunResearch, Smithing);
            Assert.Equal(-1, Research.CurrentResearchId.Value);
        }
    }
}
