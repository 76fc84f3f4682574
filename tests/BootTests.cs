using System.IO;
using System.Linq;
using Components.RawComponents;
using Components.SingletonComponents;
using DataProcessors;
using Systems.GameStateSystems;
using UI;
using Unity.Entities;
using UnityEngine;
using UnityEngine.SceneManagement;
using Utility;
using Xunit;

namespace Tests
{
    public class BootTests : MenuTest
    {
        // A second start in the same process (Unity's play mode without domain reload) drops the queries the
        // last world cached, so the game's cached singleton lookups read the new world.
        [Fact]
        public void ASecondStartLooksUpSingletonsInItsOwnWorld()
        {
            World.EntityManager.GetOrCacheQuery(typeof(GameRunningSingleton));
            World.Dispose();

            using (var world = Program.Boot(Path.Combine(Path.GetTempPath(), "game-tests", "second-start")))
            {
                world.EntityManager.CreateEntity(typeof(GameRunningSingleton));
                Assert.Equal(1, world.EntityManager.GetOrCacheQuery(typeof(GameRunningSingleton)).CalculateEntityCount());
            }
            Assert.DoesNotContain("Exception", Logged);
        }

        // The boot scene's data hub loads the catalogue's batches and settings and makes the settings
        // singletons, with a fresh runtime copy of the main settings, and the options are read.
        [Fact]
        public void TheBootLoadsTheSettingsSingletonsFromTheCatalogue()
        {
            OpenMenu();

            var settings = DefaultSettings.сommonConfiguration;
            Assert.NotNull(settings.globalSettings.data.uiSettings);
            Assert.NotNull(settings.currentMainSettings);
            Assert.NotSame(settings.mainSettings, settings.currentMainSettings);
            Assert.Same(settings, GameState.DefaultSettings.сommonConfiguration);
            Assert.Equal("Empty", EntityManager.GetObjectSingleton<ObjectsUIDataMapSingleton>().ObjectsUIDataMap[1].Name);
            Assert.True(Options.Options.Inited);
            Assert.True(File.Exists(Application.persistentDataPath + "/CurrentSettings.json"));
            Assert.DoesNotContain("Exception", Logged);
        }

        // Every batch prefab is converted to a prefab entity carrying its id, and the prefabs map finds it.
        [Fact]
        public void TheBootConvertsTheBatchPrefabsIntoThePrefabsMap()
        {
            OpenMenu();

            var map = EntityManager.GetObjectSingleton<PrefabsMapSingleton>().prefabsMap;
            Assert.True(map.TryGetValue(1, out Entity prefab));
            Assert.Equal(1, EntityManager.GetComponentData<ObjectId>(prefab).value);
            Assert.True(EntityManager.HasComponent<Prefab>(prefab));
        }

        // Conversion's request for scene 1 is carried out and consumed; the boot scene's objects go, the
        // data hub and options stay.
        [Fact]
        public void TheBootHandsOnToTheMainMenuScene()
        {
            OpenMenu();

            Assert.Equal("MainMenu", LoadedScene.name);
            Assert.Equal(0, EntityManager.CreateEntityQuery(typeof(LoadSceneData)).CalculateEntityCount());
            Assert.Null(GameObject.Find("LoadingCanvas"));
            Assert.NotNull(GameObject.Find("DataHub"));
            Assert.NotNull(Options.Options.Instance);
        }

        // The boot's loading screen fills as the data loads and shows what it is doing.
        [Fact]
        public void TheLoadingScreenFillsAsTheBootDataLoads()
        {
            Program.OpenFirstScene();
            var bar = Object.FindObjectOfType<LoadingProgressBar>();
            var progress = Field<UnityEngine.UI.Slider>(bar, "_progressSlider");
            Assert.Equal(0f, progress.value);

            for (int i = 0; i < 20 && EntityManager.CreateEntityQuery(typeof(DefaultSettingsSingleton)).IsEmpty; i++)
                RunFrames();

            Assert.Equal(1f, progress.value);
            Assert.Equal("100%", Field<TMPro.TMP_Text>(bar, "_progressPercentage").text);
            Assert.False(string.IsNullOrEmpty(Field<TMPro.TMP_Text>(bar, "_hintText").text));
        }
    }
}
