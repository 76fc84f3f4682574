using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Linq;
using Components.RawComponents;
using ScriptableObjectDefinitions;
using TMPro;
using UI;
using UI.HelpersStorage;
using UI.MainMenuScripts;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using ScriptableObjectDefinitions.ConfigOverrides;
using UI.Sandbox;
using Unity.Mathematics;
using Utility;
using Xunit;
using static ScriptableObjectDefinitions.MissionConfiguration;

namespace Tests
{
    public class MenuTests : MenuTest
    {
        static bool Shown(Component c) => c.gameObject.activeSelf;

        void Escape()
        {
            foreach (bool down in new[] { true, false })
            {
                UnityStubs.PlayerHost.SetKey(KeyCode.Escape, down);
                RunFrames(2);
            }
        }

        // The menu starts up with no window over it; with no profile it offers only a new profile; once one
        // is made with Create, the hub's buttons show, with its name.
        [Fact]
        public void TheMenuOffersTheHubOnceAProfileExists()
        {
            var menu = OpenMenu();
            Assert.True(menu.Active);
            Assert.False(Field<ConfirmWindow>(menu, "confirmWindow").Active);
            Assert.False(Shown(Field<SavedGameItem>(Field<SavedGames>(menu, "savedGamesPanel"), "_newSaveItem")));
            Assert.True(Shown(Field<MainMenuButton>(menu, "newGameButton")));
            Assert.False(Shown(Field<MainMenuButton>(menu, "campaignButton")));
            Assert.False(Shown(Field<MainMenuButton>(menu, "loadButton")));

            CreateProfile(menu, "Alice");

            Assert.False(Shown(Field<MainMenuButton>(menu, "newGameButton")));
            Assert.True(Shown(Field<MainMenuButton>(menu, "campaignButton")));
            Assert.True(Shown(Field<MainMenuButton>(menu, "sandboxButton")));
            Assert.Equal("Alice", Field<MainMenuButton>(menu, "currentProfileButton").GetComponentInChildren<TMP_Text>().text);
            Assert.DoesNotContain("Exception", Logged);
        }

        // Options changed on the options screen (the music volume, the autosave interval from its drop-down) are
        // applied, confirmed into CurrentSettings.json, and what was saved comes back when a later change is discarded;
        // Escape leaves the screen for the menu's root.
        [Fact]
        public void AChangedOptionIsSavedAndReadBack()
        {
            var menu = OpenMenu();
            var options = Field<MenuOptions>(menu, "menuOptionsPanel");
            Click(menu, "optionsButton");
            RunFrames(3);
            Assert.True(options.Active);
            Assert.False(options.Changed);
            var music = Field<MenuSliderItem>(options, "_musicVolumeSlider").slider;
            var autosave = Field<TMP_Dropdown>(Named(options, "AutoSave_Interval").GetComponent<MenuDropDown>(), "dropdown");

            music.value = 0.25f;
            autosave.value = 2;
            Assert.True(options.Changed);
            Click(Named(options, "Confirm"));

            Assert.False(options.Changed);
            var saved = File.ReadAllText(Application.persistentDataPath + "/CurrentSettings.json");
            Assert.Contains("0.25", saved);
            Assert.Contains("\"autoSaveState\": 2", saved);
            Assert.Equal(Utility.EnumsStorage.AutoSaveState.Auto5, DefaultSettings.сommonConfiguration.currentMainSettings.data.autoSaveState);

            music.value = 0.75f;
            Click(Named(options, "Discard"));

            Assert.Equal(0.25f, DefaultSettings.сommonConfiguration.currentMainSettings.data.musicVolumeLevel);
            Assert.False(options.Changed);
            Escape();
            Assert.False(options.Active);
            Assert.True(Field<Canvas>(menu, "menuButtons").enabled);
            Assert.DoesNotContain("Exception", Logged);
        }

        // The alternative keys, chosen with the controls page's drop-down: the general tab's cancel row gives way to
        // the main panel tab's menu key, which rebinds (Escape clicked, M pressed, Apply) into the alternative keys' own
        // file; the advanced tab shows the mouse's controls fixed, with their modifier. Rebound again to the camera's
        // up key, it asks first, and the page's Cancel asks too; no string of theirs is missing from its table.
        [Fact]
        public void TheAlternativeKeysMenuKeyRebindsOnTheMainPanelTab()
        {
            var menu = OpenMenu();
            var options = Field<MenuOptions>(menu, "menuOptionsPanel");
            var controls = Field<UI.ControlOptions.HotkeyOptionPanel>(options, "_hotkeyOptionPanel");
            Click(menu, "optionsButton");
            RunFrames(3);
            Click(Named(options, "Controls"));
            Field<TMP_Dropdown>(Field<MenuDropDown>(controls, "inputTypeOption"), "dropdown").value = 1;
            Click(Field<MainMenuButton>(controls, "mainPanelMenuButton"));

            var rows = controls.GetComponentsInChildren<UI.ControlOptions.HotkeyOptionItem>(true).Where(Shown).ToList();
            var row = rows.Single(item => Field<TMP_Text>(item, "nameHotkeyMain").text == "Escape");
            Assert.True(row.gameObject.activeInHierarchy);
            Click(Field<Button>(row, "buttonHotkeyMain"));
            foreach (bool down in new[] { true, false })
            {
                UnityStubs.PlayerHost.SetKey(KeyCode.M, down);
                RunFrames(2);
            }
            Assert.Equal("M", Field<TMP_Text>(row, "nameHotkeyMain").text);
            Click(Field<GameObject>(controls, "applyButton").transform);
            Assert.True(File.Exists(Application.persistentDataPath + "/inputAlternativeOverrides.json"));
            var mainMenu = DefaultSettings.сommonConfiguration.playerAlternativeInputSettings.playerHotkeys.Single(h => h.name == "MainMenu");
            Assert.Equal(KeyCode.M, Systems.InputSystems.PlayerInputManager.Instance.CurrentKeyCodes[mainMenu.HotkeyId]);
            // Up, the camera's, taken once its confirm is confirmed; the change dropped with Cancel and its confirm.
            Click(Field<Button>(row, "buttonHotkeyMain"));
            foreach (bool down in new[] { true, false })
            {
                UnityStubs.PlayerHost.SetKey(KeyCode.UpArrow, down);
                RunFrames(2);
            }
            Confirm(options.confirmWindow);
            Click(Field<GameObject>(controls, "cancelButton").transform);
            Confirm(options.confirmWindow);
            Assert.Equal("M", Field<TMP_Text>(row, "nameHotkeyMain").text);
            Assert.DoesNotContain("has no key", Output);

            Click(Field<MainMenuButton>(controls, "advancedMenuButton"));
            var selectAdd = rows.Single(item => Field<ScriptableObjectDefinitions.Input.PlayerHotkeyOption>(item, "_hotkeyItemData")?.name == "SelectAdd");
            Assert.True(selectAdd.gameObject.activeInHierarchy);
            Assert.Equal("Shift + ", Field<TMP_Text>(selectAdd, "staticIconText").text);
            Assert.DoesNotContain("Exception", Logged);
            Assert.DoesNotContain("keyboard binding", Logged);
        }

        // On the controls page's general tab, the camera's up key given the down key, which the camera's down key
        // holds, once its confirm is confirmed: the down key's row shows the UI table's unset text.
        [Fact]
        public void AKeyTakenFromAnotherHotkeyLeavesItsRowUnset()
        {
            var menu = OpenMenu();
            var options = Field<MenuOptions>(menu, "menuOptionsPanel");
            var controls = Field<UI.ControlOptions.HotkeyOptionPanel>(options, "_hotkeyOptionPanel");
            Click(menu, "optionsButton");
            RunFrames(3);
            Click(Named(options, "Controls"));
            Click(Field<MainMenuButton>(controls, "generalMenuButton"));

            var rows = controls.GetComponentsInChildren<UI.ControlOptions.HotkeyOptionItem>(true).Where(Shown).ToList();
            var up = rows.Single(item => Field<TMP_Text>(item, "nameHotkeyMain").text == "UpArrow");
            var down = rows.Single(item => Field<TMP_Text>(item, "nameHotkeyMain").text == "DownArrow");
            Click(Field<Button>(up, "buttonHotkeyMain"));
            foreach (bool pressed in new[] { true, false })
            {
                UnityStubs.PlayerHost.SetKey(KeyCode.DownArrow, pressed);
                RunFrames(2);
            }
            Confirm(options.confirmWindow);

            Assert.Equal("DownArrow", Field<TMP_Text>(up, "nameHotkeyMain").text);
            Assert.Equal("Not set", Field<TMP_Text>(down, "nameHotkeyMain").text);
            Assert.DoesNotContain("Exception", Logged);
        }

        // Profiles made, chosen and removed from the profile list, on disk and remembered for the next start; a
        // profile's progress (the tutorial offer skipped) is written in the background and read back when the profile is
        // chosen again. A name with characters a folder can't have can't be created; trailing blanks are dropped.
        [Fact]
        public void ProfilesAreCreatedSelectedAndRemoved()
        {
            var menu = OpenMenu();
            var profiles = CreateProfile(menu, "Alice");
            Click(menu, "campaignButton");
            SkipTutorialOffer(menu);
            Assert.Contains(-1, Profiles.CurrentProfileData.completedMissionIds);
            Click(Field<GameObject>(Field<CampaignMap>(menu, "campaignMap"), "closeButton").transform);
            string data = Profiles.ProfilesPath + "Alice/profileData.json";
            for (int i = 0; i < 100 && !(File.Exists(data) && File.ReadAllText(data).Contains("-1")); i++)
            {
                RunFrames();
                Thread.Sleep(10);
            }

            Click(menu, "currentProfileButton");
            RunFrames(2);
            Click(Named(Field<Canvas>(profiles, "_profilesListPanel"), "NewProfile"));
            Field<TMP_InputField>(profiles, "_profileNameInputField").text = "Bob/Eve";
            Assert.False(Field<Button>(profiles, "_createProfileButton").interactable);
            Field<TMP_InputField>(profiles, "_profileNameInputField").onSubmit.Invoke("Bob/Eve");
            Assert.Equal("Alice", Profiles.ProfileName);
            CreateProfile(menu, "Bob \t ");
            RunFrames(3);
            Assert.True(Directory.Exists(Profiles.ProfilesPath + "Alice"));
            Assert.Equal("Bob", Profiles.ProfileName);
            Assert.Empty(Profiles.CurrentProfileData.completedMissionIds);

            var items = Field<System.Collections.Generic.List<ProfileItem>>(profiles, "_profileItems");
            Assert.Equal(2, items.Count);
            var alice = items.Single(i => Field<TextMeshProUGUI>(i, "_nameText").text.StartsWith("Alice"));
            Click(Field<Button>(alice, "_profileButton"));
            RunFrames(2);

            Assert.Equal("Alice", Profiles.ProfileName);
            Assert.Contains(-1, Profiles.CurrentProfileData.completedMissionIds);
            Assert.Equal("Alice", File.ReadAllText(Profiles.ProfilesPath + "lastProfile.txt"));
            Assert.Equal("Alice", Field<MainMenuButton>(menu, "currentProfileButton").GetComponentInChildren<TMP_Text>().text);

            Click(Field<Button>(alice, "_removeButton"));
            Confirm(Field<ConfirmWindow>(profiles, "_confirmWindow"));

            Assert.False(Directory.Exists(Profiles.ProfilesPath + "Alice"));
            Assert.False(Profiles.HasProfile);
            Assert.True(Shown(Field<MainMenuButton>(menu, "newGameButton")));
            Assert.Single(Field<System.Collections.Generic.List<ProfileItem>>(profiles, "_profileItems"));
            Assert.DoesNotContain("Exception", Logged);
        }

        // The credits roll over the hidden menu; a click skips them back to the menu, and so does Escape.
        [Fact]
        public void CreditsRollAndAClickReturnsToTheMenu()
        {
            var menu = OpenMenu();
            var credits = Field<Credits>(menu, "_credits");
            Assert.False(Field<Canvas>(credits, "_canvas").enabled);
            Click(menu, "creditsButton");
            RunFrames(3);
            Assert.True(Field<Canvas>(credits, "_canvas").enabled);
            Assert.False(menu.Active);

            Click(Field<Canvas>(credits, "_canvas"));

            Assert.False(Field<Canvas>(credits, "_canvas").enabled);
            Assert.True(menu.Active);
            Click(menu, "creditsButton");
            RunFrames(3);
            Escape();
            Assert.False(Field<Canvas>(credits, "_canvas").enabled);
            Assert.True(menu.Active);
            Assert.DoesNotContain("Exception", Logged);
        }

        // The main menu asks for the player's consent to analytics; agreeing closes the window and is kept in the
        // player's preferences (1).
        [Fact]
        public void TheAnalyticsConsentWindowKeepsThePlayersAgreement()
        {
            OpenMenu();
            var consent = Object.FindObjectOfType<AnalyticsConsent>();

            Assert.True(consent.gameObject.activeInHierarchy);
            var agree = consent.GetComponentsInChildren<Button>()[0];
            Assert.Equal("Agree", agree.name);
            Click(agree);

            Assert.False(consent.gameObject.activeSelf);
            // The preferences as the player writes them at quit.
            PlayerPrefs.Save();
            var prefs = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Application.persistentDataPath + "/PlayerPrefs.json"));
            Assert.Equal(1, (int)prefs["analytics_consent_taken"]);
            Assert.DoesNotContain("Exception", Logged);
        }

        // Past the tutorial offer, the campaign map's flag of the first mission opens its details; a difficulty's button
        // starts it with the seed typed in.
        [Fact]
        public void TheCampaignMapStartsTheChosenMissionWithItsDifficultyAndSeed()
        {
            var menu = OpenMenu();
            CreateProfile(menu, "Alice");
            var map = Field<CampaignMap>(menu, "campaignMap");

            Click(menu, "campaignButton");
            Assert.False(map.Active);
            SkipTutorialOffer(menu);
            Assert.True(map.Active);
            Assert.Contains(-1, Profiles.CurrentProfileData.completedMissionIds);

            Click(map.GetComponentsInChildren<MissionFlag>().Single(flag => flag.missionId == 100));
            Assert.Contains("mission_0_title".GetMissionsString(), Field<TMP_Text>(map, "missionTittle").text);
            Field<TMP_InputField>(map, "seedField").text = "1234";
            Click(Field<GameObject>(map, "missionDifficulty").GetComponentInChildren<Button>());

            var game = RequestedGame();
            Assert.Equal(100, game.missionConfiguration.missionId);
            Assert.Equal(0, game.difficultyIndex);
            Assert.True(game.isNewGame);
            Assert.Equal(1234, game.missionConfiguration.difficulties[0].mapGenerator.data.seedOverride);
            Assert.DoesNotContain("Exception", Logged);
        }

        // The special missions screen counts the blocks and missions done (none of the catalogue's two blocks, the
        // first of one mission) and starts the one chosen at the difficulty chosen with its button.
        [Fact]
        public void TheSpecialMissionsScreenCountsProgressAndStartsTheChosenMission()
        {
            var menu = OpenMenu();
            CreateProfile(menu, "Alice");
            var panel = Field<SpecialMissionsPanel>(menu, "_specialMissionsPanel");

            Assert.False(Field<Canvas>(panel, "_canvas").enabled);
            Click(menu, "specialMissionButton");
            SkipTutorialOffer(menu);

            Assert.True(Field<Canvas>(panel, "_canvas").enabled);
            Assert.Equal("0/2", Field<TMP_Text>(panel, "_passedBlocksCount").text);
            Assert.Equal("0/1", Field<TMP_Text>(panel, "_passedMissionCount").text);
            var missions = Field<List<SpecialMissionButton>>(panel, "_missionButtons");
            Click(Field<Button>(missions[0], "_button"));
            Assert.Contains("special_0_title".GetMissionsString(), Field<TMP_Text>(panel, "_chosenMissionTittle").text);
            Click(Named(panel, "Difficulty2"));
            Click(Named(panel, "Start"));

            var game = RequestedGame();
            Assert.Equal(300, game.missionConfiguration.missionId);
            Assert.Equal(2, game.difficultyIndex);
            Assert.DoesNotContain("Exception", Logged);
        }

        // The endless screen filters its maps by size with its drop-down (the catalogue's map of 40 is among the small
        // ones, not the large) and starts the chosen map.
        [Fact]
        public void TheEndlessScreenFiltersAndStartsTheChosenMap()
        {
            var menu = OpenMenu();
            CreateProfile(menu, "Alice");
            var panel = Field<EndlessMissionsPanel>(menu, "_endlessPanel");

            Assert.False(Field<Canvas>(panel, "_canvas").enabled);
            Click(menu, "endlessGameButton");
            SkipTutorialOffer(menu);
            RunFrames(2);
            Assert.True(Field<Canvas>(panel, "_canvas").enabled);
            var maps = Field<List<SandboxToggle>>(panel, "_mapTypesButtons");
            Assert.Single(maps);

            var sizes = Field<SandboxDropDown>(panel, "_sizeDropDown");
            foreach (var (size, count) in new[] { (3, 0), (1, 1) })
            {
                Click(sizes.GetComponentInChildren<Button>());
                Click(Field<Button[]>(sizes, "_optionsButtons")[size]);
                Assert.Equal(count, maps.Count);
            }
            maps[0].isOn = true;

            Assert.Equal("40x40", Field<TMP_Text>(panel, "_mapSize").text);
            Click(Named(panel, "Start"));

            var game = RequestedGame();
            Assert.Equal(200, game.missionConfiguration.missionId);
            Assert.DoesNotContain("Exception", Logged);
        }

        // Settings read back from CurrentSettings.json apply only when the file is of the current settings
        // version; another version's file gives way to the defaults, written over it.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SavedSettingsOfAnotherVersionGiveWayToTheDefaults(bool otherVersion)
        {
            var menu = OpenMenu();
            string path = Application.persistentDataPath + "/CurrentSettings.json";
            float defaultMusic = DefaultSettings.сommonConfiguration.mainSettings.data.musicVolumeLevel;
            string saved = Regex.Replace(File.ReadAllText(path), "\"musicVolumeLevel\": [^,]*,", "\"musicVolumeLevel\": 0.33,");
            if (otherVersion)
                saved = Regex.Replace(saved, "\"version\": [0-9]+,", "\"version\": 99,");
            File.WriteAllText(path, saved);

            Field<MenuOptions>(menu, "menuOptionsPanel").LoadSavedSettings();

            Assert.Equal(otherVersion ? defaultMusic : 0.33f, DefaultSettings.сommonConfiguration.currentMainSettings.data.musicVolumeLevel);
            Assert.DoesNotContain("\"version\": 99", File.ReadAllText(path));
        }

        // The sandbox screen starts the catalogue's preset with the starting gold the player typed held to the
        // most the sandbox allows (1000) and the unit added from its army window, on a copy of the preset; the choice is
        // kept in the profile for next time.
        [Fact]
        public void TheSandboxStartsItsMapWithTheResourcesChosenWithinTheLimits()
        {
            var menu = OpenMenu();
            CreateProfile(menu, "Alice");
            var panel = Field<SandboxPanel>(menu, "_sandboxPanel");
            var level = DefaultSettings.сommonConfiguration.globalSandboxConfig.presets[0].difficulties[0];

            Assert.False(Field<Canvas>(panel, "_canvas").enabled);
            Click(menu, "sandboxButton");
            SkipTutorialOffer(menu);
            Field<TMP_InputField>(panel, "_goldField").text = "5000";
            Click(Field<Button>(panel, "_unitItemAddButton"));
            var army = Field<SandboxArmyPanel>(panel, "_sandboxArmyPanel");
            Click(Field<Button>(Field<Dictionary<int, SandboxComponentUnitGridItem>>(army, "_itemByID")[300], "_button"));
            Click(Field<Button>(army, "_addSelectedButton"));
            Click(Named(panel, "Start"));

            var game = RequestedGame();
            Assert.Equal(400, game.missionConfiguration.missionId);
            Assert.Equal(1000, game.sandboxOverride.Value.initialResources.money);
            Assert.Equal(300, Assert.Single(game.sandboxOverride.Value.initialArmy).prefabId);
            Assert.Equal(1000, game.missionConfiguration.difficulties[0].playerInitialDataConfig.money);
            Assert.Equal(100, level.playerInitialDataConfig.money);
            Assert.Equal(1000, Profiles.CurrentProfileData.lastSandBoxOverrideData.Value.initialResources.money);
            Assert.DoesNotContain("Exception", Logged);
        }
    }
}
