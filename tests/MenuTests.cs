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

        void Confirm(ConfirmWindow window)
        {
            Assert.True(window.Active);
            Field<Button>(window, "_confirmButton").onClick.Invoke();
        }

        ProfileManager CreateProfile(MainMenu menu, string name)
        {
            var profiles = Field<ProfileManager>(menu, "_profileManager");
            profiles.OpenNewProfilePanel();
            Field<TMP_InputField>(profiles, "_profileNameInputField").text = name;
            profiles.OnTextChange();
            profiles.CreateNewProfile();
            return profiles;
        }

        // 1.5 / 2.1: with no profile the menu offers only a new profile; once one is made, the hub's buttons show,
        // with its name, and Continue without saves opens the campaign map.
        [Fact]
        public void TheMenuOffersTheHubOnceAProfileExists()
        {
            var menu = OpenMenu();
            Assert.True(Shown(Field<MainMenuButton>(menu, "newGameButton")));
            Assert.False(Shown(Field<MainMenuButton>(menu, "campaignButton")));
            Assert.False(Shown(Field<MainMenuButton>(menu, "loadButton")));

            CreateProfile(menu, "Alice");

            Assert.False(Shown(Field<MainMenuButton>(menu, "newGameButton")));
            Assert.True(Shown(Field<MainMenuButton>(menu, "campaignButton")));
            Assert.True(Shown(Field<MainMenuButton>(menu, "sandboxButton")));
            Assert.Equal("Alice", Field<MainMenuButton>(menu, "currentProfileButton").GetComponentInChildren<TMP_Text>().text);

            menu.ContinueGame();
            RunFrames(2);

            Assert.True(Field<CampaignMap>(menu, "campaignMap").Active);
            Assert.DoesNotContain("Exception", Logged);
        }

        // 2.2: an option changed on the options screen is applied, confirmed into CurrentSettings.json, and what
        // was saved comes back when a later change is discarded.
        [Fact]
        public void AChangedOptionIsSavedAndReadBack()
        {
            var menu = OpenMenu();
            var options = Field<MenuOptions>(menu, "menuOptionsPanel");
            menu.ShowOptions();
            RunFrames(3);
            Assert.True(options.Active);
            var music = Field<MenuSliderItem>(options, "_musicVolumeSlider").slider;

            music.value = 0.25f;
            Assert.True(options.Changed);
            options.ConfirmChanges();

            Assert.False(options.Changed);
            var saved = File.ReadAllText(Application.persistentDataPath + "/CurrentSettings.json");
            Assert.Contains("0.25", saved);

            music.value = 0.75f;
            options.DiscardChanges();

            Assert.Equal(0.25f, DefaultSettings.сommonConfiguration.currentMainSettings.data.musicVolumeLevel);
            Assert.False(options.Changed);
            Assert.DoesNotContain("Exception", Logged);
        }

        // 2.4: profiles made, chosen and removed from the profile list, on disk and remembered for the next start.
        [Fact]
        public void ProfilesAreCreatedSelectedAndRemoved()
        {
            var menu = OpenMenu();
            var profiles = CreateProfile(menu, "Alice");
            CreateProfile(menu, "Bob");
            RunFrames(3);
            Assert.True(Directory.Exists(Profiles.ProfilesPath + "Alice"));
            Assert.Equal("Bob", Profiles.ProfileName);

            var items = Field<System.Collections.Generic.List<ProfileItem>>(profiles, "_profileItems");
            Assert.Equal(2, items.Count);
            var alice = items.Single(i => Field<TextMeshProUGUI>(i, "_nameText").text.StartsWith("Alice"));
            Field<Button>(alice, "_profileButton").onClick.Invoke();
            RunFrames(2);

            Assert.Equal("Alice", Profiles.ProfileName);
            Assert.Equal("Alice", File.ReadAllText(Profiles.ProfilesPath + "lastProfile.txt"));
            Assert.Equal("Alice", Field<MainMenuButton>(menu, "currentProfileButton").GetComponentInChildren<TMP_Text>().text);

            Field<Button>(alice, "_removeButton").onClick.Invoke();
            Confirm(Field<ConfirmWindow>(profiles, "_confirmWindow"));

            Assert.False(Directory.Exists(Profiles.ProfilesPath + "Alice"));
            Assert.False(Profiles.HasProfile);
            Assert.True(Shown(Field<MainMenuButton>(menu, "newGameButton")));
            Assert.Single(Field<System.Collections.Generic.List<ProfileItem>>(profiles, "_profileItems"));
            Assert.DoesNotContain("Exception", Logged);
        }

        // 2.5: the saved-games screen lists the profile's saves on disk under their mission's title (a save of a
        // mission the game doesn't know is left out); loading one asks the save system for it, deleting one
        // removes its files.
        [Fact]
        public void TheSavedGamesScreenListsLoadsAndDeletesSaves()
        {
            string folder = Profiles.ProfilesPath + "Alice/";
            Directory.CreateDirectory(folder);
            File.WriteAllText(Profiles.ProfilesPath + "lastProfile.txt", "Alice");
            File.WriteAllText(folder + "Evening", "save");
            Assert.True(JSONSafe.SerializeObject(new ProfileSaveHeader(200, 0, 5), out string header));
            File.WriteAllText(folder + "Evening.dat", header);
            File.WriteAllText(folder + "Unknown", "save");
            Assert.True(JSONSafe.SerializeObject(new ProfileSaveHeader(999, 0, 5), out header));
            File.WriteAllText(folder + "Unknown.dat", header);

            var menu = OpenMenu();
            Assert.True(Shown(Field<MainMenuButton>(menu, "continueButton")));
            menu.LoadGame();
            RunFrames(3);

            var saves = Field<SavedGames>(menu, "savedGamesPanel");
            Assert.True(saves.Active);
            var items = Field<System.Collections.Generic.Dictionary<string, SavedGameItem>>(saves, "_items");
            Assert.Equal(new[] { "Evening" }, items.Keys);
            var item = items["Evening"];
            Assert.Contains("endless_0_title".GetMissionsString(), Field<TextMeshProUGUI>(item, "_missionText").text);

            Field<Button>(item, "_loadButton").onClick.Invoke();
            Confirm(Field<ConfirmWindow>(saves, "_confirmWindow"));
            var request = EntityManager.CreateEntityQuery(typeof(LoadRequest)).GetSingleton<LoadRequest>();
            Assert.Equal("Evening", request.NameToLoad.ToString());
            Assert.True(request.FromMenu);
            EntityManager.DestroyEntity(EntityManager.CreateEntityQuery(typeof(LoadRequest)));

            Field<Button>(item, "_removeButton").onClick.Invoke();
            Confirm(Field<ConfirmWindow>(saves, "_confirmWindow"));

            Assert.False(File.Exists(folder + "Evening"));
            Assert.False(File.Exists(folder + "Evening.dat"));
            Assert.Empty(items);
            Assert.DoesNotContain("Exception", Logged);
        }

        // 2.10: the credits roll over the hidden menu; a click skips them back to the menu.
        [Fact]
        public void CreditsRollAndAClickReturnsToTheMenu()
        {
            var menu = OpenMenu();
            var credits = Field<Credits>(menu, "_credits");
            menu.ShowCredits();
            RunFrames(3);
            Assert.True(Field<Canvas>(credits, "_canvas").enabled);
            Assert.False(menu.Active);

            credits.Click();

            Assert.False(Field<Canvas>(credits, "_canvas").enabled);
            Assert.True(menu.Active);
            Assert.DoesNotContain("Exception", Logged);
        }

        // 4.4: the main menu asks for the player's consent to analytics; agreeing closes the window and is kept in the
        // player's preferences (1).
        [Fact]
        public void TheAnalyticsConsentWindowKeepsThePlayersAgreement()
        {
            OpenMenu();
            var consent = Object.FindObjectOfType<AnalyticsConsent>();

            Assert.True(consent.gameObject.activeInHierarchy);
            var agree = consent.GetComponentsInChildren<Button>()[0];
            Assert.Equal("Agree", agree.name);
            agree.onClick.Invoke();

            Assert.False(consent.gameObject.activeSelf);
            // The preferences as the player writes them at quit.
            PlayerPrefs.Save();
            var prefs = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Application.persistentDataPath + "/PlayerPrefs.json"));
            Assert.Equal(1, (int)prefs["analytics_consent_taken"]);
            Assert.DoesNotContain("Exception", Logged);
        }

        // A profile folder on disk, opened at the next start.
        static string ProfileOnDisk(string name)
        {
            string folder = Profiles.ProfilesPath + name + "/";
            Directory.CreateDirectory(folder);
            File.WriteAllText(Profiles.ProfilesPath + "lastProfile.txt", name);
            return folder;
        }

        // 2.6: past the tutorial offer, the campaign map opens a mission's details and starts it with the
        // difficulty chosen and the seed typed in.
        [Fact]
        public void TheCampaignMapStartsTheChosenMissionWithItsDifficultyAndSeed()
        {
            var menu = OpenMenu();
            CreateProfile(menu, "Alice");
            var map = Field<CampaignMap>(menu, "campaignMap");

            menu.CampaignButton();
            Assert.False(map.Active);
            SkipTutorialOffer(menu);
            Assert.True(map.Active);
            Assert.Contains(-1, Profiles.CurrentProfileData.completedMissionIds);

            map.OpenMissionDetails(100);
            Assert.Contains("mission_0_title".GetMissionsString(), Field<TMP_Text>(map, "missionTittle").text);
            Field<TMP_InputField>(map, "seedField").text = "1234";
            map.OnCustomSeedChange();
            map.SelectDifficulty(0);

            var game = RequestedGame();
            Assert.Equal(100, game.missionConfiguration.missionId);
            Assert.Equal(0, game.difficultyIndex);
            Assert.True(game.isNewGame);
            Assert.Equal(1234, game.missionConfiguration.difficulties[0].mapGenerator.data.seedOverride);
            Assert.DoesNotContain("Exception", Logged);
        }

        // 2.6 / 4.7 / 2.4: the campaign's cutscene-only mission plays its cutscene (three seconds) over the menu; Escape
        // held a second skips it, and the mission is marked complete, the campaign map open again. The profile's progress
        // is written in the background and read back when the profile is chosen again; a name with characters a folder
        // can't have can't be submitted, trailing blanks are dropped.
        [Fact]
        public void ACutsceneOnlyMissionSkippedWithEscapeIsCompletedInTheProfilesProgress()
        {
            var menu = OpenMenu();
            var profiles = CreateProfile(menu, "Alice");
            menu.CampaignButton();
            SkipTutorialOffer(menu);
            var map = Field<CampaignMap>(menu, "campaignMap");
            map.OpenMissionDetails(101);
            map.SelectDifficulty(0);
            RunFrames(5);
            Assert.True(CutScene.InPlay);

            UnityStubs.PlayerHost.SetKey(KeyCode.Escape, true);
            RunFrames(120);
            UnityStubs.PlayerHost.SetKey(KeyCode.Escape, false);

            Assert.False(CutScene.InPlay);
            Assert.Contains(101, Profiles.CurrentProfileData.completedMissionIds);
            Assert.True(map.Active);

            string data = Profiles.ProfilesPath + "Alice/profileData.json";
            for (int i = 0; i < 100 && !(File.Exists(data) && File.ReadAllText(data).Contains("101")); i++)
            {
                RunFrames();
                Thread.Sleep(10);
            }
            profiles.OpenNewProfilePanel();
            Field<TMP_InputField>(profiles, "_profileNameInputField").text = "Bob/Eve";
            profiles.OnTextChange();
            Assert.False(Field<Button>(profiles, "_createProfileButton").interactable);
            profiles.OnSubmit(null);
            Assert.Equal("Alice", Profiles.ProfileName);
            CreateProfile(menu, "Bob \t ");
            Assert.Equal("Bob", Profiles.ProfileName);
            Assert.Empty(Profiles.CurrentProfileData.completedMissionIds);

            var items = Field<List<ProfileItem>>(profiles, "_profileItems");
            Field<Button>(items.Single(i => Field<TextMeshProUGUI>(i, "_nameText").text.StartsWith("Alice ")), "_profileButton").onClick.Invoke();
            RunFrames(2);

            Assert.Equal("Alice", Profiles.ProfileName);
            Assert.Contains(101, Profiles.CurrentProfileData.completedMissionIds);
            Assert.DoesNotContain("Exception", Logged);
        }

        // 2.7: the special missions screen counts the blocks and missions done (the catalogue's first block of one mission,
        // done at its first difficulty, and the undead block, not done) and starts the one chosen at the difficulty chosen.
        [Fact]
        public void TheSpecialMissionsScreenCountsProgressAndStartsTheChosenMission()
        {
            var menu = OpenMenu();
            CreateProfile(menu, "Alice");
            Profiles.CurrentProfileData.completedMissionsData.Add(new ProfileData.CompletedMissionData(300, new[] { 0 }));
            var panel = Field<SpecialMissionsPanel>(menu, "_specialMissionsPanel");

            menu.SpecialMissionsButton();
            SkipTutorialOffer(menu);

            Assert.Equal("1/2", Field<TMP_Text>(panel, "_passedBlocksCount").text);
            Assert.Equal("1/1", Field<TMP_Text>(panel, "_passedMissionCount").text);
            var missions = Field<List<SpecialMissionButton>>(panel, "_missionButtons");
            Field<Button>(missions[0], "_button").onClick.Invoke();
            Assert.Contains("special_0_title".GetMissionsString(), Field<TMP_Text>(panel, "_chosenMissionTittle").text);
            panel.SetDifficulty(2);
            panel.StartMission();

            var game = RequestedGame();
            Assert.Equal(300, game.missionConfiguration.missionId);
            Assert.Equal(2, game.difficultyIndex);
            Assert.DoesNotContain("Exception", Logged);
        }

        // 2.8: the endless screen filters its maps by size (the catalogue's map of 40 is among the small ones, not
        // the large), shows the chosen map's local record, and starts it.
        [Fact]
        public void TheEndlessScreenFiltersShowsTheRecordAndStartsTheChosenMap()
        {
            string folder = ProfileOnDisk("Alice");
            var record = new EndlessGameLeaderboard.LeaderBoard();
            record.dayWavesEnemiesWithNoInfinityWaves.Add(new Vector3(9, 2, 30));
            Assert.True(JSONSafe.SerializeObject(record, out string json));
            File.WriteAllText(folder + "Leaderboard200.json", json);
            var menu = OpenMenu();
            var panel = Field<EndlessMissionsPanel>(menu, "_endlessPanel");

            menu.OpenEndlessGameButton();
            SkipTutorialOffer(menu);
            RunFrames(2);
            var maps = Field<List<SandboxToggle>>(panel, "_mapTypesButtons");
            Assert.Single(maps);

            panel.SortBySize(3);
            Assert.Empty(maps);
            panel.SortBySize(1);
            Assert.Single(maps);
            maps[0].isOn = true;

            Assert.Equal("40x40", Field<TMP_Text>(panel, "_mapSize").text);
            Assert.Equal("9", Field<TMP_Text>(panel, "_commonRecord").text);
            panel.StartMission();

            var game = RequestedGame();
            Assert.Equal(200, game.missionConfiguration.missionId);
            Assert.DoesNotContain("Exception", Logged);
        }

        // 2.2: settings read back from CurrentSettings.json apply only when the file is of the current settings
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

        // 2.3: a rebinding saved by an earlier run is in force at the start; the controls page's "default"
        // button, confirmed, drops it and the hotkey has its default key again.
        [Fact]
        public void SavedRebindingsApplyAtTheStartAndTheDefaultButtonDropsThem()
        {
            // The catalogue's hotkey of the cancel (Escape), by its id.
            const string cancelHotkey = "003b51f3-1b59-56cc-8a5a-87f2aa16c3b4";
            string overrides = Application.persistentDataPath + "/inputOverrides.json";
            File.WriteAllText(overrides, JsonUtility.ToJson(new Systems.InputSystems.PlayerInputManager.HotkeyOverrides
            {
                overrides = new[] { new Systems.InputSystems.PlayerInputManager.HotkeyOverride { hotkeyIdStore = cancelHotkey, keyCode = KeyCode.B } }
            }));
            var menu = OpenMenu();
            var hotkey = DefaultSettings.сommonConfiguration.playerInputSettings.playerHotkeys.Single(h => h.hotkeyIdStore == cancelHotkey);
            var input = Systems.InputSystems.PlayerInputManager.Instance;
            Assert.Equal(KeyCode.B, input.CurrentKeyCodes[hotkey.HotkeyId]);
            Assert.Contains("[B]", input.HotkeyStrings[hotkey.HotkeyId]);

            var options = Field<MenuOptions>(menu, "menuOptionsPanel");
            menu.ShowOptions();
            RunFrames(3);
            options.ShowControlsCallback();
            var panel = Field<UI.ControlOptions.HotkeyOptionPanel>(options, "_hotkeyOptionPanel");
            Assert.True(panel.Active);
            panel.OnDefaultCallback();
            Confirm(options.confirmWindow);

            Assert.False(File.Exists(overrides));
            Assert.Equal(KeyCode.Escape, input.CurrentKeyCodes[hotkey.HotkeyId]);
            Assert.DoesNotContain("Exception", Logged);
        }

        // 2.9: the sandbox screen starts the catalogue's preset with the starting gold the player typed held to the
        // most the sandbox allows (1000), on a copy of the preset; the choice is kept in the profile for next time.
        [Fact]
        public void TheSandboxStartsItsMapWithTheResourcesChosenWithinTheLimits()
        {
            var menu = OpenMenu();
            CreateProfile(menu, "Alice");
            var panel = Field<SandboxPanel>(menu, "_sandboxPanel");
            var level = DefaultSettings.сommonConfiguration.globalSandboxConfig.presets[0].difficulties[0];

            menu.SandboxButton();
            SkipTutorialOffer(menu);
            Field<TMP_InputField>(panel, "_goldField").text = "5000";
            panel.StartMission();

            var game = RequestedGame();
            Assert.Equal(400, game.missionConfiguration.missionId);
            Assert.Equal(1000, game.sandboxOverride.Value.initialResources.money);
            Assert.Equal(1000, game.missionConfiguration.difficulties[0].playerInitialDataConfig.money);
            Assert.Equal(100, level.playerInitialDataConfig.money);
            Assert.Equal(1000, Profiles.CurrentProfileData.lastSandBoxOverrideData.Value.initialResources.money);
            Assert.DoesNotContain("Exception", Logged);
        }
    }
}
