// Test support for play in a match started through the program's own path (NewGame.Start): a catalogue asset filled in
// as the game loads it (what the catalogue leaves at its defaults), a match's singletons, and the orders a player
// gives: keys and mouse clicks through the host, read by the game's own input.
using System;
using System.Linq;
using Components;
using Systems.GameStateSystems;
using Systems.InputSystems;
using Utility;
using Systems.InputSystems.PlayerActionGroups;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityStubs;

namespace Tests
{
    public abstract class PlayTest : GameTest
    {
        // Fills in the catalogue's asset at address when it loads: called before NewGame.Start, the load runs first in
        // the first frame, so the boot's own loads of it get the object filled in.
        protected static void Fill<T>(string address, Action<T> fill) where T : UnityEngine.Object =>
            Addressables.LoadAssetAsync<T>(address).Completed += handle => fill(handle.Result);

        // A new game from the menu, run until its systems have started, its mission panel (open at the start) closed
        // with the HUD's button.
        protected void StartMatch()
        {
            Xunit.Assert.True(NewGame.Start(World));
            RunFrames(2);
            if (GameState.UIState.missionPanelOpened)
            {
                Hud.Click("MissionPanelButton");
                RunFrames(2);
            }
            Xunit.Assert.False(GameState.UIState.missionPanelOpened);
        }

        // The undead special mission (the second block's), started from the menu.
        protected void StartUndeadMission()
        {
            StartSpecialMission(1);
            Xunit.Assert.True(GameState.IsUndead, Logged);
        }

        // A profile made (New game, a name, Create), the special missions past the tutorial offer, the block's mission (at
        // the difficulty's button, if one is given: else the one chosen last), Start, and the loading screen's key, until
        // the world is uncovered; the mission panel closed.
        protected void StartSpecialMission(int block, int difficulty = -1)
        {
            StartFromMenu(menu =>
            {
                MenuTest.Click(Field<MainMenuButton>(menu, "specialMissionButton"));
                MenuTest.Click(Field<UnityEngine.UI.Button>(menu, "tutorialPanelSkipButton"));
                var panel = Field<UI.MainMenuScripts.SpecialMissionsPanel>(menu, "_specialMissionsPanel");
                MenuTest.Click(Field<UnityEngine.UI.Button>(Field<global::System.Collections.Generic.List<UI.MainMenuScripts.SpecialMissionButton>>(panel, "_blockButtons")[block], "_button"));
                MenuTest.Click(Field<UnityEngine.UI.Button>(Field<global::System.Collections.Generic.List<UI.MainMenuScripts.SpecialMissionButton>>(panel, "_missionButtons")[0], "_button"));
                if (difficulty >= 0)
                    MenuTest.Click(MenuTest.Named(panel, "Difficulty" + difficulty));
                MenuTest.Click(MenuTest.Named(panel, "Start"));
            });
            RunFrames(2);
            Hud.Click("MissionPanelButton");
            RunFrames(2);
        }

        // A profile made (New game, a name, Create), then the mission chosen on the menu (choose clicks its buttons), and the
        // loading screen's key, until the world is uncovered.
        protected void StartFromMenu(Action<UI.MainMenuScripts.MainMenu> choose)
        {
            Program.OpenFirstScene();
            for (int i = 0; i < 200 && (UI.MainMenuScripts.MainMenu.Instance == null || !UI.MainMenuScripts.MainMenu.Instance.isActiveAndEnabled); i++)
                RunFrames();
            RunFrames(5);
            var menu = UI.MainMenuScripts.MainMenu.Instance;
            MenuTest.Click(Field<MainMenuButton>(menu, "newGameButton"));
            var profiles = Field<UI.ProfileManager>(menu, "_profileManager");
            Field<TMPro.TMP_InputField>(profiles, "_profileNameInputField").text = "Alice";
            MenuTest.Click(Field<UnityEngine.UI.Button>(profiles, "_createProfileButton"));
            choose(menu);
            WaitForMatch();
        }

        // The map is generated on a thread: the wait is in time, as the other starts' waits are.
        protected void WaitForMatch()
        {
            var running = EntityManager.CreateEntityQuery(typeof(Components.SingletonComponents.GameRunningSingleton));
            var clock = global::System.Diagnostics.Stopwatch.StartNew();
            while ((running.IsEmpty || UnityEngine.Object.FindObjectOfType<Components.RawComponents.AutoHider>() != null) && clock.Elapsed.TotalSeconds < 120)
            {
                Program.NewGameStep(true);
                RunFrames();
            }
            UnityStubs.PlayerHost.SetKey(KeyCode.Return, false);
        }

        // The camera panned with the arrows until the ground point is near the screen's middle (false where it did not get there).
        protected bool PanTo(float2 ground)
        {
            var camera = EntityManager.GetComponentObject<UnityEngine.Camera>(Singleton<MainCameraRoot>().camera);
            for (int i = 0; i < 60; i++)
            {
                var off = new float3(ground.x, 0f, ground.y).ConvertWorldToScreenCoordinates(Utility.WorldToScreen.Create(camera)) -
                          new float2(UnityEngine.Screen.width, UnityEngine.Screen.height) / 2f;
                if (math.all(math.abs(off) < 120f))
                    return true;
                var key = math.abs(off.x) >= 120f ? (off.x > 0 ? UnityEngine.KeyCode.RightArrow : UnityEngine.KeyCode.LeftArrow)
                    : (off.y > 0 ? UnityEngine.KeyCode.UpArrow : UnityEngine.KeyCode.DownArrow);
                UnityStubs.PlayerHost.SetKey(key, true);
                RunFrames(5);
                UnityStubs.PlayerHost.SetKey(key, false);
                RunFrames(2);
            }
            return false;
        }

        // The mouse back at the screen's corner, where the next test finds it.
        public override void Dispose()
        {
            PlayerHost.SetMousePosition(Vector2.zero);
            base.Dispose();
        }

        protected T Singleton<T>() where T : struct, IComponentData =>
            EntityManager.CreateEntityQuery(ComponentType.ReadOnly<T>()).GetSingleton<T>();

        protected Entity SingletonEntity<T>() =>
            EntityManager.CreateEntityQuery(ComponentType.ReadOnly<T>()).GetSingletonEntity();

        protected int Count(params ComponentType[] types) => EntityManager.CreateEntityQuery(types).CalculateEntityCount();

        // A key pressed and let go, with the modifier keys held around it (let go after it).
        protected void Press(KeyCode key, params KeyCode[] modifiers)
        {
            foreach (var modifier in modifiers)
                PlayerHost.SetKey(modifier, true);
            PlayerHost.SetKey(key, true);
            RunFrames(2);
            PlayerHost.SetKey(key, false);
            RunFrames(2);
            foreach (var modifier in modifiers)
                PlayerHost.SetKey(modifier, false);
            RunFrames(3);
        }

        // The key the HUD's command grid shows on the cell with this action, pressed.
        protected void PressGridKey(PlayerActionType action, int parameter)
        {
            var cells = GameState.PlayerActionState.GridMap;
            for (int i = 0; i < 15; i++)
                if (cells.TryGetValue(i, out var cell) && cell.Equals(new PlayerActionCallback(action, parameter)))
                {
                    Press((KeyCode)PlayerInputManager.Instance.GetGridHotkey(i).buttonId);
                    return;
                }
            Xunit.Assert.True(false, $"no grid cell for {action} {parameter}\n{Logged}");
        }

        // The mouse moved over a point of the ground (where the game's own projection shows it) and a button (0 left,
        // 1 right) clicked there, with the modifier keys held.
        protected void Click(float2 ground, int button = 0, params KeyCode[] modifiers)
        {
            var camera = EntityManager.GetComponentObject<Camera>(Singleton<MainCameraRoot>().camera);
            var screen = new float3(ground.x, 0f, ground.y).ConvertWorldToScreenCoordinates(WorldToScreen.Create(camera));
            Xunit.Assert.True(math.all(screen >= 0f & screen < new float2(Screen.width, Screen.height)), $"{ground} is off the screen");
            PlayerHost.SetMousePosition(screen);
            RunFrames(2);
            foreach (var modifier in modifiers)
                PlayerHost.SetKey(modifier, true);
            PlayerHost.SetMouseButton(button, true);
            RunFrames(2);
            PlayerHost.SetMouseButton(button, false);
            RunFrames(3);
            foreach (var modifier in modifiers)
                PlayerHost.SetKey(modifier, false);
            // Longer than a double click's wait, so that the next click is one of its own.
            RunFrames(20);
        }

        // A building taken up with the command grid's keys and ordered with a click on a ground point.
        protected void OrderBuilding(int prefabId, float2 position)
        {
            TakeUp(prefabId);
            Click(position);
        }

        // The building taken up for construction with the command grid's keys: its category's (after the grid's Back
        // when another category is open), then its own.
        protected void TakeUp(int prefabId)
        {
            var cells = GameState.PlayerActionState.GridMap.GetValueArray(Unity.Collections.Allocator.Temp).ToArray();
            if (!cells.Contains(new PlayerActionCallback(PlayerActionType.ConstructionSelectBuilding, prefabId)))
            {
                var category = GameState.CurrentBuildingsShop.Categories
                    .First(c => c.types.Any(t => t.buildingUniqueIds.Contains(prefabId))).index;
                if (!cells.Contains(new PlayerActionCallback(PlayerActionType.SelectConstructionCategory, category)))
                    PressGridKey(PlayerActionType.OpenBuildingShop, -1);
                PressGridKey(PlayerActionType.SelectConstructionCategory, category);
            }
            PressGridKey(PlayerActionType.ConstructionSelectBuilding, prefabId);
        }
    }
}
