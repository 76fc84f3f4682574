// Test support for the session systems (clock, day cycle, research, market, fight, ...): a match as the loader leaves
// it, without the map generator and the environment (which take long here): the boot data, the current settings of
// the small mission, an open all-grass map, and the loader's own new-game singletons
// (GameWorldLoaderSystem.NewGameInitializeSingletons), then the running game.
using System.Reflection;
using Components.SingletonComponents;
using Systems;
using Unity.Collections;
using Unity.Entities;
using Utility.NativeContainers;

namespace Tests.Support
{
    public abstract class SessionTest : MatchTest
    {
        protected CurrentSettingsSingleton Settings;

        protected void StartSession(ScriptableObjectDefinitions.CommonConfigurationDefinition common = null)
        {
            common ??= MatchSettings.Common();
            // The player's profile, made on first use, reads the sandbox's first size range.
            common.globalSandboxConfig.sandboxSizeAmountRange = new[] { new Unity.Mathematics.int2(1, 1) };
            BootData(common);
            var em = EntityManager;
            Settings = new CurrentSettingsSingleton
            {
                globalSettings = common.globalSettings,
                missionConfiguration = common.endlessMissions[0],
                isNewGame = true
            };
            em.SetComponentData(em.CreateEntity(typeof(CurrentSettingsSingleton)), Settings);
            Systems.GameStateSystems.GameState.Settings = Settings;
            // The formation arrow the loader instantiates.
            var arrow = em.CreateEntity(typeof(Prefab), typeof(Components.RawComponents.ObjectId));
            em.SetComponentData(arrow, new Components.RawComponents.ObjectId { value = Settings.globalSettings.data.formationDirectionArrow });
            Prefabs.Add(Settings.globalSettings.data.formationDirectionArrow, arrow);

            var map = new GlobalMap(64, 4, 32, Allocator.Persistent);
            var enemyMap = new GlobalMap(64, 4, 32, Allocator.Persistent);
            var loader = System<GameWorldLoaderSystem>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            typeof(GameWorldLoaderSystem).GetField("_currentSettings", flags).SetValue(loader, Settings);
            typeof(GameWorldLoaderSystem).GetField("_prefabsMap", flags).SetValue(loader, Prefabs);
            typeof(GameWorldLoaderSystem).GetMethod("NewGameInitializeSingletons", flags).Invoke(loader, new object[] { map, enemyMap });
            em.CreateEntity(typeof(GameRunningSingleton));
            RunFrames(2);
        }
    }
}
