using Components.RawComponents;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using TMPro;
using UI.New;
using UI.Utility;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Tests
{
    // The HUD of a running match.
    public class HudTests : PlayTest
    {
        // A left click on the command grid's cell that shows this action.
        private void ClickCell(PlayerActionType action, int parameter)
        {
            var cells = Object.FindObjectOfType<ButtonsGrid>()._buttonsContainer;
            for (int i = 0; i < cells.childCount; i++)
                if (GameState.PlayerActionState.GridMap.TryGetValue(i, out var cell) && cell.Equals(new PlayerActionCallback(action, parameter)))
                {
                    Field<ExtendedButton>(cells.GetChild(i).GetComponent<GridButton>(), "_button")
                        .OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, clickCount = 1 });
                    RunFrames(5);
                    return;
                }
            Assert.True(false, $"no grid cell for {action} {parameter}");
        }

        // Clicks on the command grid's cells (the building category, then the house) take the house up, a
        // click on the ground orders it, and the HUD's resources panel shows the wood it cost (resource singleton ->
        // game state -> the panel, a consumer of the UI update handler).
        [Fact]
        public void TheGridsCellsOrderAHouseAndTheResourcesPanelShowsItsPrice()
        {
            StartMatch();
            int wood = Singleton<CurrentWood>().CurrentAmount();

            ClickCell(PlayerActionType.SelectConstructionCategory, 0);
            ClickCell(PlayerActionType.ConstructionSelectBuilding, 101);
            Click(new float2(14f, 14f));

            var panel = Field<ResourcesPanel>(Object.FindObjectOfType<UIViewManager>(), "_resourcePanel");
            Assert.Equal(wood - 10, GameState.ResourceState.woodValue);
            Assert.Equal(Utility.UtilityMethods.GetAbbreviatedNumber(wood - 10), Field<TMP_Text>(panel, "_woodText").text);
        }

        // With nothing selected, the grid's Back key in an open category, and the HUD's shop button, bring back the
        // grid's list of both categories.
        [Fact]
        public void TheGridsBackAndTheShopButtonShowBothCategoriesAgain()
        {
            StartMatch();
            void BothCategoriesShown()
            {
                var cells = GameState.PlayerActionState.GridMap.GetValueArray(Unity.Collections.Allocator.Temp).ToArray();
                Assert.Contains(new PlayerActionCallback(PlayerActionType.SelectConstructionCategory, 0), cells);
                Assert.Contains(new PlayerActionCallback(PlayerActionType.SelectConstructionCategory, 1), cells);
            }

            PressGridKey(PlayerActionType.SelectConstructionCategory, 0);
            PressGridKey(PlayerActionType.OpenBuildingShop, -1);
            BothCategoriesShown();

            PressGridKey(PlayerActionType.SelectConstructionCategory, 1);
            Hud.Click("BuildingsShopButton");
            RunFrames(5);
            BothCategoriesShown();
        }

        // The HUD's work priority button opens the statistics, its frame lit while they are open; a second click
        // closes them.
        [Fact]
        public void TheWorkPriorityButtonOpensAndClosesTheStatistics()
        {
            StartMatch();
            var frame = global::System.Linq.Enumerable.Single(Object.FindObjectsOfType<UnityEngine.UI.Button>(), b => b.name == "_workerPanelButtonFrame").GetComponent<UnityEngine.UI.Image>();
            Hud.Click("_workerPanelButtonFrame");
            RunFrames(3);
            Assert.True(GameState.UIState.statisticPanelOpened);
            Assert.True(frame.enabled);

            Hud.Click("_workerPanelButtonFrame");
            RunFrames(3);
            Assert.False(GameState.UIState.statisticPanelOpened);
            Assert.False(frame.enabled);
            Assert.DoesNotContain("Exception", Logged);
        }
    }
}
