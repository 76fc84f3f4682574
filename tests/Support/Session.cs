// Test support for the session systems (clock, day cycle, research, market, fight, ...): a match as the loader leaves
// it, without the map generator and the environment (which take long here): the boot data, the current settings of
// the small mission, an open all-grass map, and the loader's own new-game singletons
// (GameWorldLoaderSystem.NewGameInitializeSingletons), then the game scene.
using System.Reflection;
using Components.RawComponents;
using Components.SingletonComponents;
using Systems;
using Unity.Collections;
using Unity.Entities;
using Utility;
using Utility.NativeContainers;

namespace Tests.Support
{
    public abstract class SessionTest : MatchTest
    {
        protected CurrentSettingsSingleton Settings;

        protected void StartSession(ScriptableObjectDefinitions.CommonConfigurationDefinition common = null)
        {
            common ??= MatchSettings.Common();
            // A new player's profile: formation presets that an earlier test's match saved name units these settings'
            // formation groups don't have (the profile is static and outlives a test's world).
            var profile = (UI.ProfileData)typeof(UI.Profiles).GetField("_currentProfileData", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            profile?.formationPresets?.Clear();
            BootData(common);
            AddPrefabs();
            var em = EntityManager;
            Settings = new CurrentSettingsSingleton
            {
                globalSettings = common.globalSettings,
                missionConfiguration = common.endlessMissions[0],
                isNewGame = true
            };
            em.SetComponentData(em.CreateEntity(typeof(CurrentSettingsSingleton)), Settings);
            Systems.GameStateSystems.GameState.Settings = Settings;

            // The skills container that prefab conversion publishes (ConversionPostProcessingSystem), with no skills.
            SharedNativeContainersUtility.CreateSharedContainer<SkillsContainer, SkillsContainerSingleton>(em, SkillsContainer.Initialize(null));

            var size = Settings.missionDifficultyConfiguration.mapGenerator.data.common;
            var map = new GlobalMap(size.mapWidth, size.cellSize, size.playableMapSize, Allocator.Persistent);
            var enemyMap = new GlobalMap(size.mapWidth, size.cellSize, size.playableMapSize, Allocator.Persistent);
            var loader = System<GameWorldLoaderSystem>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            typeof(GameWorldLoaderSystem).GetField("_currentSettings", flags).SetValue(loader, Settings);
            typeof(GameWorldLoaderSystem).GetField("_prefabsMap", flags).SetValue(loader, Prefabs);
            typeof(GameWorldLoaderSystem).GetMethod("NewGameInitializeSingletons", flags).Invoke(loader, new object[] { map, enemyMap });
            // The game scene, as the loader opens it when the player starts (GameWorldLoaderSystem).
            em.SetComponentData(em.CreateEntity(typeof(LoadSceneData)), new LoadSceneData { sceneIndex = 3, sceneLoadMode = UnityEngine.SceneManagement.LoadSceneMode.Single });
            RunUntil(() => HasSingleton<GameRunningSingleton>(), 10, "the game scene");
            RunFrames(2);
        }

        // The converted prefabs a test needs in the prefab map, added before the loader reads it.
        protected virtual void AddPrefabs()
        {
        }

        // Adds a prefab in its plainest form (its id and transform) with the given components.
        protected Entity AddPrefab(int id, params ComponentType[] types)
        {
            var prefab = Plain(id);
            foreach (var type in types)
                EntityManager.AddComponent(prefab, type);
            return prefab;
        }

        // A player action as the HUD and the panels queue it (UIInputHandler.PlayerActionContainer); the input handler
        // turns it into its command entity, which the systems read that frame.
        protected void Act(Systems.InputSystems.PlayerActionGroups.PlayerActionType action, int parameter, int frames = 2)
        {
            Systems.GameStateSystems.UIInputHandler.PlayerActionContainer.Add(action, parameter);
            RunFrames(frames);
        }
    }
}
