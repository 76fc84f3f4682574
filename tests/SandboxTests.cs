using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Unity.Mathematics;
using TMPro;
using UI.Sandbox;
using Unity.Entities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utility;
using Xunit;

namespace Tests
{
    // Sandbox in-match tools: a sandbox match started from the sandbox screen (the hub's button, once a profile is
    // made) with the cheats the player ticks there.
    public class SandboxTests : MatchTest
    {
        private SandboxSidePanel StartSandbox(System.Action<SandboxPanel> choose)
        {
            var menu = OpenMenu();
            var panel = Field<SandboxPanel>(menu, "_sandboxPanel");
            CreateProfile(menu, "Alice");
            Click(menu, "sandboxButton");
            SkipTutorialOffer(menu);
            choose(panel);
            Click(Named(panel, "Start"));
            RunUntilMatch();
            return Object.FindObjectOfType<SandboxSidePanel>();
        }

        // The mouse over a ground point (where the game's own projection shows it), its left button clicked there.
        private void Click(float2 ground)
        {
            var camera = EntityManager.GetComponentObject<Camera>(EntityManager.GetOrCacheQuery(typeof(MainCameraRoot)).GetSingleton<MainCameraRoot>().camera);
            UnityStubs.PlayerHost.SetMousePosition(new float3(ground.x, 0f, ground.y).ConvertWorldToScreenCoordinates(WorldToScreen.Create(camera)));
            RunFrames(2);
            UnityStubs.PlayerHost.SetMouseButton(0, true);
            RunFrames(2);
            UnityStubs.PlayerHost.SetMouseButton(0, false);
            RunFrames(5);
        }

        // The mouse back at the screen's corner, where the next test finds it.
        public override void Dispose()
        {
            UnityStubs.PlayerHost.SetMousePosition(Vector2.zero);
            base.Dispose();
        }

        private int Amount<T>() where T : struct, IComponentData, Utility.InterfacesStorage.IUserUIResource =>
            EntityManager.GetOrCacheQuery(typeof(T)).GetSingleton<T>().CurrentAmount();

        // The resources cheat ticked on the sandbox screen gives the side panel its resources tab, whose "+value" buttons
        // add their amounts (the second rate of each, 50) to the town's storage. No string the start looks up (the
        // mission panel, the start's autosave) is missing from its table; the game logs each one missing.
        [Fact]
        public void TheResourcesTabsButtonsAddTheirAmounts()
        {
            var side = StartSandbox(panel => Field<Toggle>(panel, "_resourcesToggle").isOn = true);
            Assert.True(side._resourcesButton.activeSelf);
            int wood = Amount<CurrentWood>(), food = Amount<CurrentFood>();

            foreach (string column in new[] { "_woodButtons", "_foodButtons" })
            {
                var plus50 = Field<Transform>(side, column).GetChild(1).GetComponent<SandboxResourceButton>();
                Assert.Equal("+50", Field<TMP_Text>(plus50, "_text").text);
                Field<Button>(plus50, "_button").onClick.Invoke();
            }
            RunFrames(5);

            Assert.Equal(wood + 50, Amount<CurrentWood>());
            Assert.Equal(food + 50, Amount<CurrentFood>());
            Assert.True(EntityManager.GetOrCacheQuery(typeof(AddResourceCheatCommand)).IsEmpty);
            Assert.DoesNotContain("has no key", Output);
        }
    
        // The units tab (with the fog cheat ticked on the sandbox screen, the ground is in sight): the player types a count
        // for the enemy swordsman (the sandbox's enemy army), switches the brush on and clicks the ground, where that many
        // enemies appear.
        [Fact]
        public void TheBrushSpawnsTheChosenEnemiesWhereTheGroundIsClicked()
        {
            var side = StartSandbox(panel => Field<Toggle>(panel, "_fogToggle").isOn = true);
            Tap(KeyCode.Escape);
            global::System.Array.Find(side.GetComponentsInChildren<Toggle>(), t => t.name == "UnitsTab").isOn = true;
            var units = Field<SandboxSideUnitsPanel>(side, "_unitsPanel");
            var count = Field<TMP_InputField>(Field<Transform>(units, "_unitItemsGrid").GetComponentInChildren<SandboxUnitSpawnItem>(), "_countField");
            count.ActivateInputField();
            count.text = "3";
            count.DeactivateInputField();
            Field<SandboxToggle>(units, "_drawButton").isOn = true;
            RunFrames(5);
            var enemies = EntityManager.CreateEntityQuery(typeof(Enemy), typeof(UnitBase));
            int before = enemies.CalculateEntityCount();

            Click(new float2(12f, -12f));

            Assert.Equal(before + 3, enemies.CalculateEntityCount());
            Assert.DoesNotContain("Exception", Logged);
        }

        // The HUD's setup button opens the wave panel: the player adds an attack, selects it and switches it to the advanced
        // settings (the confirm window's confirm), whose view's add button opens the sub-panel of the wave's units. Escape
        // closes the sub-panel alone; a second Escape asks whether to keep the new attack and, declined, the panel closes.
        [Fact]
        public void EscapeClosesTheWavePanelsSubPanelThenThePanel()
        {
            StartSandbox(_ => { });
            Tap(KeyCode.Escape);
            Hud.Click("_sandBoxSetupButton");
            RunFrames(5);
            var panel = Field<SandboxAttacksSetupPanel>(Object.FindObjectOfType<UI.New.UIViewManager>(), "_sandboxWavePanel");
            var confirm = Field<UI.HelpersStorage.ConfirmWindow>(panel, "_confirmWindow");
            Press(panel, Field<Button>(panel, "_addItemButton"));
            Press(panel, Field<Transform>(panel, "_sandboxAttackItemRoot").GetComponentInChildren<SandboxAttackItem>());
            Press(panel, Field<SandboxToggle>(panel, "_advancedTab"));
            Confirm(confirm);
            RunFrames(5);
            var waves = Field<SandboxWavesPanel>(panel, "_wavesPanel");
            Assert.True(waves.Showed);
            Click(Field<Button>(waves, "_addSideButton"));
            Assert.True(waves.SubPanelsShowed);

            Tap(KeyCode.Escape);
            Assert.False(waves.SubPanelsShowed);
            Assert.True(waves.Showed && Systems.GameStateSystems.GameState.UIState.sandboxWavePanelOpened);
            Tap(KeyCode.Escape);
            Assert.True(confirm.Active);
            Click(Field<Button>(confirm, "_cancelButton"));
            Assert.False(Systems.GameStateSystems.GameState.UIState.sandboxWavePanelOpened);
        }

        // A left click on a widget of the wave panel, which the player sees while the panel's canvas is up.
        private void Press(SandboxAttacksSetupPanel panel, Component widget)
        {
            Assert.True(Field<Canvas>(panel, "_canvas").enabled && (widget is not UnityEngine.UI.Selectable s || s.IsActive() && s.IsInteractable()), widget.name + " can't be clicked");
            ((IPointerClickHandler)widget).OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
            RunFrames(5);
        }

        private void Tap(KeyCode key)
        {
            UnityStubs.PlayerHost.SetKey(key, true);
            RunFrames(2);
            UnityStubs.PlayerHost.SetKey(key, false);
            RunFrames(2);
        }
}
}