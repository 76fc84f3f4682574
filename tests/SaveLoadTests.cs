using System.IO;
using System.Linq;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Systems;
using Unity.Entities;
using Unity.Mathematics;
using UI;
using UI.MainMenuScripts;
using Utility.EnumsStorage;
using Xunit;

namespace Tests
{
    // A save and its load. SaveLoadSystem hands the match's SaveContainer to a BinaryFormatter on its own thread
    // and reads it back the same way on load, and the loader rebuilds the match from it.
    public class SaveLoadTests : RunningMatchTest
    {
        // The quick save hotkey in a running match writes the save and its header in the profile's folder; the quick
        // load hotkey reads it back, unloads the match and loads the saved one, which runs again where it was saved:
        // its clock and what the player had (buildings, citizens and units by object id, the stock), and logs no
        // exception.
        [Fact]
        public void TheQuickSaveHotkeyWritesTheMatchAndTheQuickLoadHotkeyBringsItBack()
        {
            StartMatch();
            Play();
            RunUntilSecond(10f);
            var path = Profiles.CurrentProfilePath + "QuickSave";
            var mission = Settings.missionConfiguration.missionId;
            var saved = Now;
            Press(UnityEngine.KeyCode.F5);
            RunUntil(() => File.Exists(path + SaveLoadSystem.ProfileHeaderFileExtension) && !Has<SaveRequest>(), 240, "the quick save");
            Assert.DoesNotContain("Game not saved", Logged);
            Assert.True(new FileInfo(path).Length > 0);
            var had = Holdings();

            Press(UnityEngine.KeyCode.F9);
            RunUntil(() => Has<LoadData>(), 120, "the quick load");
            Assert.Equal(mission, EntityManager.GetComponentObject<LoadData>(EntityManager.CreateEntityQuery(typeof(LoadData)).GetSingletonEntity()).LoadedData.missionIndex);
            RunUntilRunningAgain(240);

            Assert.DoesNotContain("Game not loaded", Logged);
            Assert.Equal(MissionOpenState.Load, Options.Options.Instance.currentMissionOpenState);
            Assert.False(Settings.isNewGame);
            Assert.Equal(mission, Settings.missionConfiguration.missionId);
            Assert.InRange(Now, saved, saved + 2f);
            Assert.Equal(had, Holdings());
            Assert.DoesNotContain("Exception", Logged);
        }

        // A quick save and its quick load, the game paused over them, bring the citizens' and the units' animations back
        // where they were: the time each animation started is what the loader sets again.
        [Fact]
        public void TheQuickLoadBringsTheAnimationsBackWhereTheyWere()
        {
            StartMatch();
            Play();
            RunUntilSecond(10f);
            Hud.Click(Hud.SpeedButton(TimeScaleTaskType.Pause));
            RunFrames(2);
            var path = Profiles.CurrentProfilePath + "QuickSave";
            var times = AnimationTimes();
            Press(UnityEngine.KeyCode.F5);
            RunUntil(() => File.Exists(path + SaveLoadSystem.ProfileHeaderFileExtension) && !Has<SaveRequest>(), 240, "the quick save");

            Press(UnityEngine.KeyCode.F9);
            RunUntil(() => Has<LoadData>(), 120, "the quick load");
            RunUntilRunningAgain(240);

            Assert.Equal(times, AnimationTimes());
        }

        // A game saved from the in-game menu under the name "." (the create button takes it) can't be written, as that
        // path is the profile's own folder: the save fails, and the HUD does not say that the game was saved.
        [Fact]
        public void ASaveThatIsNotWrittenIsNotShownAsSaved()
        {
            StartMatch();
            Play();
            var menu = UI.MainMenuScripts.MainMenu.Instance;
            for (int i = 0; i < 3 && !menu.Active; i++)
                Press(UnityEngine.KeyCode.Escape);
            Assert.True(menu.Active);
            MenuTest.Click(Field<MainMenuButton>(menu, "saveButton"));
            RunFrames(30);
            var saves = Field<SavedGames>(menu, "savedGamesPanel");
            MenuTest.Click(Field<UnityEngine.UI.Button>(Field<SavedGameItem>(saves, "_newSaveItem"), "_loadButton"));
            Field<TMPro.TMP_InputField>(saves, "_saveEnterNameField").text = ".";
            MenuTest.Click(Field<UnityEngine.UI.Button>(saves, "_saveEnterNameButton"));
            RunUntil(() => !Has<SaveRequest>(), 240, "the save");
            RunFrames(30);

            Assert.Contains("Game not saved", Logged);
            var warnings = Field<System.Collections.Generic.List<WarningMessageUIControl>>(UnityEngine.Object.FindObjectOfType<WarningsManager>(), "_messagesList");
            Assert.DoesNotContain(warnings, message => message.Equal(LocalizationStrings.GetUIString("warning_game_saved")));
        }

        private string AnimationTimes() =>
            string.Join(" ", EntityManager.CreateEntityQuery(new EntityQueryDesc
                {
                    All = new ComponentType[] { typeof(Components.MmAnimationPropertyTime) },
                    Any = new ComponentType[] { typeof(Components.Citizen), typeof(Components.Unit) }
                }).ToComponentDataArray<Components.MmAnimationPropertyTime>(Unity.Collections.Allocator.Temp).ToArray()
                .Select(time => time.Value).OrderBy(time => time));

        private string Holdings() =>
            string.Join(" ", EntityManager.CreateEntityQuery(new EntityQueryDesc
                {
                    All = new ComponentType[] { typeof(ObjectId) },
                    Any = new ComponentType[] { typeof(Components.BuildingBase), typeof(Components.Citizen), typeof(Components.Unit) }
                }).ToComponentDataArray<ObjectId>(Unity.Collections.Allocator.Temp).ToArray()
                .GroupBy(id => id.value).OrderBy(g => g.Key).Select(g => $"{g.Key}:{g.Count()}")) +
            $" food {Singleton<CurrentFood>().valueContainer.value} wood {Singleton<CurrentWood>().valueContainer.value} stone {Singleton<CurrentStone>().valueContainer.value}";
    }

    // A save in the endless map, whose waves come again and again: a wave killed does not end the match.
    public class EndlessSaveTests : Support.WaveAtTheTownTest
    {
        // The player starts the endless map from the menu (the mission panel closed, the third speed) and, once the first wave
        // stands at the town, kills it with meteors (the HUD's spell button, a click on the ground by the wave, a right click
        // to drop the spell) before the wave comes again (where it stops out of sight or outlives the meteors, the in-game
        // menu's restart, confirmed, begins the match again). The quick save hotkey, pressed while the wave's bodies still
        // lie and the match runs, does not save the game; the request ends, and the hotkey, pressed again once the bodies
        // are gone (the game paused), writes the save.
        [Fact]
        public void AQuickSaveThatFailsWhileAKilledWavesBodiesLieLeavesLaterSavesWorking()
        {
            StartFromMenu(menu =>
            {
                MenuTest.Click(Field<MainMenuButton>(menu, "endlessGameButton"));
                MenuTest.Click(Field<UnityEngine.UI.Button>(menu, "tutorialPanelSkipButton"));
                RunFrames(2);
                MenuTest.Click(MenuTest.Named(Field<EndlessMissionsPanel>(menu, "_endlessPanel"), "Start"));
            });
            var living = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<WaveHolderReference>(), ComponentType.Exclude<Dead>());
            Entity[] wave = null;
            for (int match = 0; wave == null; match++)
            {
                Assert.True(match < 4, "no wave killed in four matches\n" + Logged);
                if (match > 0)
                {
                    var inGame = UI.MainMenuScripts.MainMenu.Instance;
                    for (int i = 0; i < 3 && !inGame.Active; i++)
                        Press(UnityEngine.KeyCode.Escape);
                    MenuTest.Click(Field<MainMenuButton>(inGame, "restartButton"));
                    MenuTest.Click(Field<UnityEngine.UI.Button>(Field<UI.HelpersStorage.ConfirmWindow>(inGame, "confirmWindow"), "_confirmButton"));
                    RunUntil(() => Count(typeof(GameRunningSingleton)) == 0, 600, "the match to unload");
                    WaitForMatch();
                }
                RunFrames(10);
                Assert.Equal(200, Systems.GameStateSystems.GameState.Settings.missionConfiguration.missionId);
                if (Systems.GameStateSystems.GameState.UIState.missionPanelOpened)
                    Press(UnityEngine.KeyCode.Escape);
                Hud.Click("_thirdSpeed");
                RunFrames(2);
                // The first wave (the map's wave comes at 20 s and every 60 s after), come to the town hall; where it stops out
                // of sight, the match is begun again.
                Entity[] enemies = null;
                RunUntil(() => Singleton<CurrentSessionTimeSingleton>().elapsedTime > 75f || (enemies = living.ToEntityArray(Unity.Collections.Allocator.Temp).ToArray()).Length > 0
                    && enemies.All(e => math.length(Position(e).xz) < 16f), 3000, "the first wave");
                if (Singleton<CurrentSessionTimeSingleton>().elapsedTime > 75f)
                    continue;
                RunFrames(15);
                Entity[] Alive() => enemies.Where(e => EntityManager.Exists(e) && !EntityManager.HasComponent<Dead>(e)).ToArray();
                for (int meteor = 0; meteor < 3 && Alive().Length > 0; meteor++)
                {
                    var centre = Alive().Select(e => Position(e).xz).Aggregate((a, b) => a + b) / Alive().Length;
                    // Beside the wave, towards the town hall: a click on an enemy is not a cast.
                    var ground = centre - math.normalizesafe(centre) * 2f;
                    if (!PanTo(ground))
                        break;
                    Hud.Click("_meteoriteSpellButton");
                    RunFrames(3);
                    Click(ground);
                    RunFrames(30);
                    Click(ground, 1);
                }
                // The wave is over when its holder goes; the wave's next coming, a new enemy alive, ends the wait.
                RunUntil(() => Count(typeof(WaveHolder)) == 0 || living.ToEntityArray(Unity.Collections.Allocator.Temp).ToArray().Any(e => !enemies.Contains(e))
                    || Singleton<CurrentSessionTimeSingleton>().elapsedTime > 85f, 3000, "the wave's end or its next coming");
                // Its bodies (an enemy that the meteor blows apart leaves none).
                var bodies = enemies.Where(e => EntityManager.Exists(e) && EntityManager.HasComponent<Dead>(e)).ToArray();
                if (Count(typeof(WaveHolder)) == 0 && bodies.Length > 0)
                    wave = bodies;
            }
            Assert.Equal(0, Count(typeof(WinLoseSingleton)));
            var path = Profiles.CurrentProfilePath + "QuickSave";

            Press(UnityEngine.KeyCode.F5);
            RunUntil(() => Count(typeof(SaveRequest)) == 0, 60, "the failed save to end");
            Assert.Contains("Game not saved", Logged);
            Assert.False(File.Exists(path));
            Assert.True(wave.All(e => EntityManager.Exists(e) && EntityManager.HasComponent<WaveHolderReference>(e)), "the bodies were gone before the save");

            // The game runs at the first speed after the quick save: the bodies lie a while yet.
            RunUntil(() => !wave.Any(e => EntityManager.Exists(e)), 3000, "the bodies to go");
            Hud.Click(Hud.SpeedButton(TimeScaleTaskType.Pause));
            RunFrames(2);
            Press(UnityEngine.KeyCode.F5);
            var clock = global::System.Diagnostics.Stopwatch.StartNew();
            while (!(File.Exists(path + SaveLoadSystem.ProfileHeaderFileExtension) && Count(typeof(SaveRequest)) == 0) && clock.Elapsed.TotalSeconds < 60)
                RunFrames();
            Assert.True(File.Exists(path + SaveLoadSystem.ProfileHeaderFileExtension) && Count(typeof(SaveRequest)) == 0, "the second quick save\n" + Logged);
            Assert.True(new FileInfo(path).Length > 0);
            Assert.Equal(0, Count(typeof(WinLoseSingleton)));
        }
    }
}
