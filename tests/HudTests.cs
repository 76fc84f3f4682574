using Components.RawComponents;
using Systems.GameStateSystems;
using TMPro;
using UI.New;
using UnityEngine;
using Utility;
using Xunit;

namespace Tests
{
    // The HUD of a running match (jobs 1.10, 2.12).
    public class HudTests : MatchTest
    {
        // 1.10 / 2.12: gold the world gains (the sandbox side panel's resource button) shows on the HUD's resources
        // panel a few frames later (resource singleton -> game state -> the panel, a consumer of the UI update handler).
        [Fact]
        public void TheResourcesPanelShowsTheGoldTheWorldHolds()
        {
            StartMatch();
            int gold = EntityManager.GetOrCacheQuery(typeof(CurrentMoney)).GetSingleton<CurrentMoney>().CurrentAmount();
            EntityManager.SetComponentData(EntityManager.CreateEntity(typeof(AddResourceCheatCommand)),
                new AddResourceCheatCommand { Type = Utility.EnumsStorage.ResourceType.Money, Value = 4321 - gold });
            RunFrames(10);

            var panel = Field<ResourcesPanel>(Object.FindObjectOfType<UIViewManager>(), "_resourcePanel");
            Assert.Equal(4321, GameState.ResourceState.moneyValue);
            Assert.Equal(Utility.UtilityMethods.GetAbbreviatedNumber(4321), Field<TMP_Text>(panel, "_moneyText").text);
        }
    }
}
