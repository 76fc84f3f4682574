using System.Collections.Generic;
using System.IO;
using System.Linq;
using ScriptableObjectDefinitions.ConfigOverrides;
using TMPro;
using UI.MainMenuScripts;
using UI.Sandbox;
using UnityEngine;
using UnityEngine.UI;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using UI;
using UI.HelpersStorage;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using Utility;
using Utility.EnumsStorage;
using Xunit;

namespace Tests
{
    // Starting, leaving and restarting a match.
    public class MatchFlowTests : MatchTest
    {
        // The in-game menu's return button closes the menu and the clock runs again; a restart, confirmed,
        // goes through the unloading scene to the loading scene and runs the same mission again.
        [Fact]
        public void ARestartReloadsTheSameMission()
        {
            var menu = StartMatch();
            int mission = EntityManager.GetObjectSingleton<CurrentSettingsSingleton>().missionConfiguration.missionId;
            var clock = EntityManager.GetOrCacheQuery(typeof(CurrentSessionTimeSingleton));
            OpenInGameMenu();
            Click(menu, "returnButton");
            RunFrames(3);
            Assert.False(menu.Active || GameState.UIState.mainMenuOpened);
            float closed = clock.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;
            RunFrames(30);
            Assert.True(clock.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime > closed);
            Scenes.Clear();

            OpenInGameMenu();
            Click(menu, "restartButton");
            Confirm(Field<ConfirmWindow>(menu, "confirmWindow"));
            Assert.False(Running);
            RunUntilMatch();

            Assert.Equal(new[] { 5, 2, 3 }, Scenes.Take(3));
            Assert.Equal(mission, EntityManager.GetObjectSingleton<CurrentSettingsSingleton>().missionConfiguration.missionId);
            Assert.True(EntityManager.GetOrCacheQuery(typeof(RestartData)).IsEmpty);
            Assert.Equal(1, EntityManager.GetOrCacheQuery(typeof(GlobalMapFriendlySingleton)).CalculateEntityCount());
            Assert.True(InGameMenu() != menu);
        }

        // An endless map started from the endless screen with survival off runs its match on a copy of the map's
        // waves with the infinite health growth turned off (the map's own waves keep it); quitting to the missions reopens the
        // endless screen.
        [Fact]
        public void AnEndlessMapRunsOnACopyOfItsWavesAndQuitsBackToTheEndlessScreen()
        {
            var menu = OpenMenu();
            CreateProfile(menu, "Alice");
            var waves = DefaultSettings.сommonConfiguration.endlessMissions[0].difficulties[0].wavesSettings;
            Click(menu, "endlessGameButton");
            SkipTutorialOffer(menu);
            RunFrames(2);
            var panel = Field<EndlessMissionsPanel>(menu, "_endlessPanel");
            Field<List<SandboxToggle>>(panel, "_mapTypesButtons")[0].isOn = true;
            Field<SandBoxOption>(panel, "_endlessSurvivalMode").value = 1;
            Confirm(Field<ConfirmWindow>(panel, "_confirmWindow"));
            Click(Named(panel, "Start"));
            RunUntilMatch();

            var game = EntityManager.GetObjectSingleton<CurrentSettingsSingleton>();
            Assert.Equal(200, game.missionConfiguration.missionId);
            Assert.NotNull(game.endlessOverride);
            Assert.Equal(HealthIncreaseMode.None, game.missionDifficultyConfiguration.wavesSettings.waves[0].increaseHealthMode);
            Assert.Equal(HealthIncreaseMode.Infinite, waves.waves[0].increaseHealthMode);

            var inGame = OpenInGameMenu();
            Click(inGame, "quitToMissionButton");
            Confirm(Field<ConfirmWindow>(inGame, "confirmWindow"));
            RunUntilMenu();
            Assert.True(Field<Canvas>(Field<EndlessMissionsPanel>(MainMenu.Instance, "_endlessPanel"), "_canvas").enabled);
        }

        // An endless map is lost when its waves destroy the town hall (the player, the mission panel
        // closed with Escape, at the third speed, lets them): the loss is recorded in the map's local leaderboard, the lose
        // screen shows it, the player's Escape (the default keys' cancel) leaves for the main menu, and the endless screen,
        // opened again, shows the record.
        [Fact]
        public void AnEndlessMapsLossIsRecordedAndTheLoseScreenLeadsBackToTheMenu()
        {
            var menu = OpenMenu();
            CreateProfile(menu, "Alice");
            Click(menu, "endlessGameButton");
            SkipTutorialOffer(menu);
            RunFrames(2);
            Click(Named(Field<EndlessMissionsPanel>(menu, "_endlessPanel"), "Start"));
            RunUntilMatch();
            Assert.True(GameState.UIState.missionPanelOpened);
            Tap(KeyCode.Escape);
            Assert.False(GameState.UIState.missionPanelOpened);
            Hud.Click("_thirdSpeed");

            for (int i = 0; i < 4000 && EntityManager.GetOrCacheQuery(typeof(WinLoseSingleton)).IsEmpty; i++)
                RunFrames();
            Assert.False(EntityManager.GetOrCacheQuery(typeof(WinLoseSingleton)).GetSingleton<WinLoseSingleton>().isWin);
            var leaderboard = Field<Canvas>(UnityEngine.Object.FindObjectOfType<EndlessGameLeaderboard>(), "_canvas");
            Assert.False(leaderboard.enabled);
            RunFrames(5);
            var record = EndlessGameLeaderboard.LoadData(200);
            Assert.Single(record.dayWavesEnemies);
            Assert.True(Field<Canvas>(UnityEngine.Object.FindObjectOfType<EndlessGameLeaderboard>(), "_canvas").enabled);

            Tap(KeyCode.Escape);
            menu = RunUntilMenu();
            // Back on the menu, the endless screen opened with its button shows the map's survival record: the loss's day.
            var panel = Field<EndlessMissionsPanel>(menu, "_endlessPanel");
            Click(menu, "endlessGameButton");
            RunFrames(2);
            Assert.True(Field<Canvas>(panel, "_canvas").enabled);
            Assert.Equal(((int)record.dayWavesEnemies[0].x).ToString(), Field<TMP_Text>(panel, "_survivalRecord").text);
            Assert.DoesNotContain("Exception", Logged);
        }

        // The main menu's tutorial starts the tutorial mission; its first step (move the camera every way) advances
        // when the player, the mission panel closed with Escape, pans the camera with each arrow key.
        [Fact]
        public void TheTutorialsFirstStepAdvancesWhenThePlayerPansTheCamera()
        {
            var menu = OpenMenu();
            CreateProfile(menu, "Alice");
            Click(menu, "tutorialButton");
            RunUntilMatch();
            Tap(KeyCode.Escape);
            var tutorial = EntityManager.GetOrCacheQuery(typeof(Tutorial));
            Assert.Equal(0, tutorial.GetSingleton<Tutorial>().CurrentStepIndex);

            foreach (var key in new[] { KeyCode.UpArrow, KeyCode.RightArrow, KeyCode.DownArrow, KeyCode.LeftArrow })
            {
                UnityStubs.PlayerHost.SetKey(key, true);
                RunFrames(60);
                UnityStubs.PlayerHost.SetKey(key, false);
            }
            RunFrames(5);

            Assert.Equal(1, tutorial.GetSingleton<Tutorial>().CurrentStepIndex);
        }

        void Tap(KeyCode key)
        {
            UnityStubs.PlayerHost.SetKey(key, true);
            RunFrames(2);
            UnityStubs.PlayerHost.SetKey(key, false);
            RunFrames(2);
        }

        // A sandbox started from the sandbox screen runs its match with the starting resources chosen there.
        [Fact]
        public void ASandboxRunsItsMatchWithTheResourcesChosen()
        {
            var menu = OpenMenu();
            CreateProfile(menu, "Alice");
            var panel = Field<SandboxPanel>(menu, "_sandboxPanel");
            Click(menu, "sandboxButton");
            SkipTutorialOffer(menu);
            Field<TMP_InputField>(panel, "_goldField").text = "700";
            Field<TMP_InputField>(panel, "_woodField").text = "40";
            Click(Named(panel, "Start"));
            RunUntilMatch();

            Assert.Equal(MissionConfiguration.MissionType.Sandbox, EntityManager.GetObjectSingleton<CurrentSettingsSingleton>().missionConfiguration.type);
            Assert.Equal(700, EntityManager.GetOrCacheQuery(typeof(CurrentMoney)).GetSingleton<CurrentMoney>().CurrentAmount());
            Assert.Equal(40, EntityManager.GetOrCacheQuery(typeof(CurrentWood)).GetSingleton<CurrentWood>().CurrentAmount());
        }
    
        // Games saved from the in-game menu under names the player types, after some play, are listed on
        // the main menu's saved-games screen under their mission's title; one deleted there loses its files, the other loads
        // back and runs its match again with what it held (the mission, its clock).
        [Fact]
        public void AGameSavedInTheMatchLoadsBackFromTheSavedGamesScreen()
        {
            var menu = StartMatch();
            Hud.Click("MissionPanelButton");
            RunFrames(180);
            var clock = EntityManager.GetOrCacheQuery(typeof(CurrentSessionTimeSingleton));
            float played = clock.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;
            Assert.True(played > 2f, $"the clock at {played}");

            OpenInGameMenu();
            var saves = Field<SavedGames>(menu, "savedGamesPanel");
            foreach (string name in new[] { "Evening", "Morning" })
            {
                Click(menu, "saveButton");
                RunFrames(30);
                Click(Field<Button>(Field<SavedGameItem>(saves, "_newSaveItem"), "_loadButton"));
                Field<TMP_InputField>(saves, "_saveEnterNameField").text = name;
                Click(Field<Button>(saves, "_saveEnterNameButton"));
                // The save is written on a thread: the wait is in time.
                var writing = global::System.Diagnostics.Stopwatch.StartNew();
                while (!EntityManager.GetOrCacheQuery(typeof(SaveRequest)).IsEmpty && writing.Elapsed.TotalSeconds < 60)
                    RunFrames();
                RunFrames(30);
                Assert.True(File.Exists(Profiles.CurrentProfilePath + name), "no save\n" + Logged);
            }

            Click(menu, "quitToMenuButton");
            Confirm(Field<ConfirmWindow>(menu, "confirmWindow"));
            menu = RunUntilMenu();
            saves = Field<SavedGames>(menu, "savedGamesPanel");
            Assert.False(saves.Active);
            Click(menu, "loadButton");
            RunFrames(30);
            Assert.True(saves.Active);
            var items = Field<Dictionary<string, SavedGameItem>>(saves, "_items");
            Assert.Contains("Evening", items.Keys);
            Assert.Contains("Morning", items.Keys);
            Assert.Contains("mission_0_title".GetMissionsString(), Field<TextMeshProUGUI>(items["Morning"], "_missionText").text);
            Click(Field<Button>(items["Morning"], "_removeButton"));
            Confirm(Field<ConfirmWindow>(saves, "_confirmWindow"));
            Assert.False(File.Exists(Profiles.CurrentProfilePath + "Morning"));
            Assert.False(File.Exists(Profiles.CurrentProfilePath + "Morning.dat"));
            Assert.DoesNotContain("Morning", items.Keys);

            Click(Field<Button>(items["Evening"], "_loadButton"));
            Confirm(Field<ConfirmWindow>(saves, "_confirmWindow"));
            RunUntilMatch();

            Assert.Equal(100, EntityManager.GetObjectSingleton<CurrentSettingsSingleton>().missionConfiguration.missionId);
            Assert.True(clock.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime >= played);
            Assert.True(EntityManager.GetOrCacheQuery(typeof(LoadData)).IsEmpty);
        }

        // A key rebound on the controls page (the cancel's row, Escape, clicked and I pressed, then Apply) is the key of
        // the match started next: Escape no longer closes the mission panel, I does; the controls page's default button,
        // confirmed in the match's menu, drops the rebinding and Escape is the key again.
        [Fact]
        public void AKeyReboundOnTheControlsPageIsTheMatchsKeyUntilTheDefaultButtonDropsIt()
        {
            string overrides = Application.persistentDataPath + "/inputOverrides.json";
            var menu = OpenMenu();
            var controls = OpenControls(menu);
            var row = controls.GetComponentsInChildren<UI.ControlOptions.HotkeyOptionItem>()
                .Single(item => Field<TMP_Text>(item, "nameHotkeyMain").text == "Escape");
            Click(Field<Button>(row, "buttonHotkeyMain"));
            Tap(KeyCode.I);
            Assert.Equal("I", Field<TMP_Text>(row, "nameHotkeyMain").text);
            Click(Field<GameObject>(controls, "applyButton").transform);
            Assert.True(File.Exists(overrides));
            Click(Named(controls, "Back"));
            Click(Field<MainMenuButton>(Field<MenuOptions>(menu, "menuOptionsPanel"), "_backOptionsButton"));

            Assert.True(Program.NewGameStep(false));
            RunUntilMatch(120);
            // The world is uncovered after the mission's start cutscene.
            for (int i = 0; i < 600 && UnityEngine.Object.FindObjectOfType<AutoHider>() != null; i++)
                RunFrames();
            Assert.True(GameState.UIState.missionPanelOpened);
            Tap(KeyCode.Escape);
            Assert.True(GameState.UIState.missionPanelOpened);
            Tap(KeyCode.I);
            Assert.False(GameState.UIState.missionPanelOpened);

            Tap(KeyCode.I);
            menu = InGameMenu();
            Assert.True(menu.Active);
            controls = OpenControls(menu);
            Click(Named(controls, "Default"));
            Confirm(Field<MenuOptions>(menu, "menuOptionsPanel").confirmWindow);

            Assert.False(File.Exists(overrides));
            var cancel = DefaultSettings.сommonConfiguration.playerInputSettings.playerHotkeys.Single(h => h.name == "Cancel");
            Assert.Equal(KeyCode.Escape, Systems.InputSystems.PlayerInputManager.Instance.CurrentKeyCodes[cancel.HotkeyId]);
            Assert.DoesNotContain("Exception", Logged);
        }

        // The menu's options, then their controls page on its general tab.
        UI.ControlOptions.HotkeyOptionPanel OpenControls(MainMenu menu)
        {
            var options = Field<MenuOptions>(menu, "menuOptionsPanel");
            var controls = Field<UI.ControlOptions.HotkeyOptionPanel>(options, "_hotkeyOptionPanel");
            Click(menu, "optionsButton");
            RunFrames(3);
            Assert.False(controls.Active);
            Click(Named(options, "Controls"));
            Assert.True(controls.Active);
            Click(Field<MainMenuButton>(controls, "generalMenuButton"));
            return controls;
        }
    }
}
