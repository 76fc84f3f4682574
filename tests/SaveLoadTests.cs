using System.IO;
using System.Linq;
using Components.RawComponents;
using Systems;
using Unity.Entities;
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
}
