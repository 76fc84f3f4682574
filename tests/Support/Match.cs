// Test support for a session built by hand (tests/Support/Session.cs): settings assets as an empty asset of the
// project would load them (Unity's serializer fills every serialized field: nested classes and structs made, arrays
// and lists empty, strings ""), a small mission with its map generator, the boot data and the scenes the loader
// moves through. A match from the menu is tests/Support/RunningMatch.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Components.RawComponents;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Structs;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStubs;
using Utility.EnumsStorage;
using Object = UnityEngine.Object;

namespace Tests.Support
{
    // A settings asset or plain serialized object with every serialized field as Unity loads it from an asset that
    // holds only defaults.
    public static class Asset
    {
        // withReferences: the settings assets it refers to are there too (each made the same way), as in a mission's
        // configuration, but for the optional ones ("optional…" fields and the cutscenes).
        public static T Create<T>(bool withReferences = false) where T : ScriptableObject =>
            (T)CreateAsset(typeof(T), withReferences, new HashSet<Type>());

        public static T New<T>() where T : class
        {
            var value = (T)Activator.CreateInstance(typeof(T), true);
            Fill(value, 0, false, new HashSet<Type>());
            return value;
        }

        private static ScriptableObject CreateAsset(Type type, bool withReferences, HashSet<Type> making)
        {
            var asset = ScriptableObject.CreateInstance(type);
            making.Add(type);
            Fill(asset, 0, withReferences, making);
            making.Remove(type);
            return asset;
        }

        private static void Fill(object target, int depth, bool withReferences, HashSet<Type> making)
        {
            for (var type = target.GetType(); type != null && type != typeof(object) && type.Assembly != typeof(Object).Assembly; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute)) ||
                        !field.IsPublic && !field.IsDefined(typeof(SerializeField)))
                        continue;
                    var current = field.GetValue(target);
                    object value;
                    if (typeof(ScriptableObject).IsAssignableFrom(field.FieldType))
                        value = current == null && withReferences && !field.FieldType.IsAbstract && !making.Contains(field.FieldType) &&
                                field.FieldType.Assembly != typeof(Object).Assembly &&
                                !field.Name.StartsWith("optional") && field.Name != "cutScenesConfig"
                            ? CreateAsset(field.FieldType, true, making)
                            : current;
                    else
                        value = DefaultOf(field.FieldType, current, depth, withReferences, making);
                    if (value != null && !ReferenceEquals(value, current) || field.FieldType.IsValueType && value != null)
                        field.SetValue(target, value);
                }
            }
        }

        private static object DefaultOf(Type type, object current, int depth, bool withReferences, HashSet<Type> making)
        {
            if (type == typeof(string))
                return current ?? "";
            if (type.IsArray)
                return current ?? Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                return current ?? Activator.CreateInstance(type);
            // Unity stops at a depth of 10 nested serialized objects.
            if (type.IsPrimitive || type.IsEnum || typeof(Object).IsAssignableFrom(type) || depth >= 10 ||
                !type.IsDefined(typeof(SerializableAttribute)) || type.Namespace?.StartsWith("System") == true ||
                type.Namespace?.StartsWith("Unity.Collections") == true)
                return current;
            if (type.IsValueType)
            {
                var boxed = current ?? Activator.CreateInstance(type);
                Fill(boxed, depth + 1, withReferences, making);
                return boxed;
            }
            if (type.IsAbstract || type.IsInterface)
                return current;
            var instance = current ?? Activator.CreateInstance(type, true);
            Fill(instance, depth + 1, withReferences, making);
            return instance;
        }
    }

    // The settings of one small mission: a 64-cell map (40 playable: 160 world units, a whole number of the caches' 20-unit cells), water and grass.
    public static class MatchSettings
    {
        public const int MissionId = 7;
        // The ids of the environment prefabs: one-cell tiles of water and ground.
        public const int WaterTile = 101, GroundTile = 102;
        // The id of a prefab that only shows (the formation direction arrow).
        public const int View = 103;

        public static CommonConfigurationDefinition Common(MissionConfiguration.GameFaction faction = MissionConfiguration.GameFaction.Default,
            MissionConfiguration.MissionType type = MissionConfiguration.MissionType.Campaign)
        {
            var common = Asset.Create<CommonConfigurationDefinition>(true);
            var data = common.globalSettings.data;
            data.loadCursorAnimations.Add(new Texture2D(1, 1));
            data.loadCursorAnimationTimePerFrame = 0.1f;
            data.formationDirectionArrow = View;
            var mission = Asset.New<MissionConfiguration>();
            common.globalSandboxConfig.sandboxSizeAmountRange = new[] { new int2(1, 10) };
            mission.missionId = MissionId;
            mission.type = type;
            mission.faction = faction;
            mission.difficulties = new[] { Difficulty() };
            mission.orderOfDifficulties = new[] { 0 };
            common.endlessMissions = new[] { mission };
            return common;
        }

        public static DifficultyConfiguration Difficulty()
        {
            var difficulty = Asset.Create<DifficultyConfiguration>(true);
            difficulty.enabled = true;
            difficulty.mapGenerator = MapGenerator();
            return difficulty;
        }

        public static MapGeneratorDefinition MapGenerator(int seed = 12345)
        {
            var generator = Asset.Create<MapGeneratorDefinition>(true);
            var common = Asset.Create<MapGeneratorCommon>();
            common.mapWidth = 64;
            common.mapHeight = 64;
            common.playableMapSize = 40;
            common.cellSize = 4;
            common.nonBuildBufferCellsSize = 2;
            common.noiseScale = 20f;
            common.octaves = 2;
            common.persistence = 0.5f;
            common.lacunarity = 2f;
            common.connectionsRadius = 1;
            generator.data.common = common;
            generator.data.seed = seed;
            generator.data.bioms = new[]
            {
                Biom("water", 0, 0.3f, GlobalMapCellFlags.Water, WaterTile),
                Biom("grass", 1, 1f, GlobalMapCellFlags.Grass | GlobalMapCellFlags.Walkable, GroundTile),
            };
            generator.data.walkableBioms = new[] { 1 };
            generator.data.forestGenerationConfig.placeBiom = 1;
            generator.data.forestGenerationConfig.noiseScale = 10f;
            generator.data.forestGenerationConfig.octaves = 1;
            generator.data.forestGenerationConfig.forestBioms = new[]
            {
                Biom("forest", 2, 0.3f, GlobalMapCellFlags.LightForest),
            };
            generator.data.berryBushes.placeBiom = 1;
            generator.data.berryBushes.noiseScale = 10f;
            generator.data.berryBushes.octaves = 1;
            generator.data.berryBushes.biom = Biom("bushes", 3, 0.1f, GlobalMapCellFlags.BerryBush);
            generator.data.singleTreeSpawner.placeBiomId = -1;
            generator.data.singleStoneSpawner.placeBiomId = -1;
            return generator;
        }

        // A biome with its set of environment prefabs: one size of one cell holding the given prefab, or none.
        public static BiomType Biom(string name, int id, float height, GlobalMapCellFlags cellMask, int prefab = 0)
        {
            var set = Asset.Create<EnvironmentPrefabsSet>();
            if (prefab != 0)
                set.sizes = new[] { new EnvironmentPrefabsElement { spawnCellSize = 1, prefabs = new[] { prefab } } };
            return new BiomType { name = name, id = id, height = height, cellMask = cellMask, prefabsSet = set };
        }
    }

    // A test over a match: the data the boot scene leaves (DefaultSettingsSingleton, the prefab map, ...) and the
    // scenes the loader moves through.
    public abstract class MatchTest : GameTest
    {
        protected CommonConfigurationDefinition Common;
        protected NativeParallelHashMap<int, Entity> Prefabs;

        protected MatchTest()
        {
            RegisterScenes();
        }

        // What DataHub and prefab conversion leave in the world before the menu opens.
        protected void BootData(CommonConfigurationDefinition common)
        {
            Common = common;
            var em = EntityManager;
            var uiData = new ObjectsUIDataMapSingleton
            {
                ObjectsUIDataMap = new Dictionary<int, ObjectUiData>(),
                MapIndicators = new Dictionary<int, MapIndicatorData>()
            };
            em.SetComponentData(em.CreateEntity(typeof(ObjectsUIDataMapSingleton)), uiData);
            // The audio manager's entity (converted in scene 0), on which DataHub puts AudioDataSingleton.
            var audio = em.CreateEntity();
            em.AddComponentObject(audio, new GameObject("AudioManager").AddComponent<Audio.AudioManager>());
            em.AddComponentData(audio, new AudioDataSingleton());
            var settings = new DefaultSettingsSingleton { сommonConfiguration = common };
            em.SetComponentData(em.CreateEntity(typeof(DefaultSettingsSingleton)), settings);
            Systems.GameStateSystems.GameState.DefaultSettings = settings;
            Systems.GameStateSystems.GameState.ObjectsUIDataMap = uiData.ObjectsUIDataMap;
            Prefabs = new NativeParallelHashMap<int, Entity>(16, Allocator.Persistent);
            em.SetComponentData(em.CreateEntity(typeof(PrefabsMapSingleton)), new PrefabsMapSingleton { prefabsMap = Prefabs });
            Tile(MatchSettings.WaterTile, true);
            Tile(MatchSettings.GroundTile, false);
            Plain(MatchSettings.View);
        }

        // A converted prefab with only its id and transform.
        protected Entity Plain(int id)
        {
            var em = EntityManager;
            var entity = em.CreateEntity(typeof(Prefab), typeof(ObjectId), typeof(Unity.Transforms.Translation), typeof(Unity.Transforms.Rotation),
                typeof(Unity.Transforms.LocalToWorld));
            em.SetComponentData(entity, new ObjectId { value = id });
            Prefabs.Add(id, entity);
            return entity;
        }

        // A converted environment prefab: a one-cell tile placed only inside its biome, with its mesh and material.
        private void Tile(int id, bool water)
        {
            var em = EntityManager;
            var entity = Plain(id);
            var tile = new GameObject("Tile");
            var validator = tile.AddComponent<Components.EnvironmentPrefabValidator>();
            validator.cellSize = 1;
            validator.allowedAsInner = true;
            if (water)
                tile.AddComponent<Components.NavigationObstacleProxy>().baseData = new Components.Structs.NavigationObstacleBaseData { width = 4, length = 4 };
            foreach (var authoring in tile.GetComponents<IConvertGameObjectToEntity>())
                authoring.Convert(entity, em, null);
            Object.Destroy(tile);
            em.AddSharedComponentData(entity, new Unity.Rendering.RenderMesh { mesh = new Mesh(), material = new Material((Shader)null) });
        }

        protected bool HasSingleton<T>() => !EntityManager.CreateEntityQuery(ComponentType.ReadOnly<T>()).IsEmpty;

        protected T Singleton<T>() where T : struct, IComponentData => EntityManager.CreateEntityQuery(ComponentType.ReadOnly<T>()).GetSingleton<T>();

        // Frames until done, for at most the given seconds (the map generator and the spawner work on threads, and
        // this machine is shared).
        protected void RunUntil(Func<bool> done, int maxSeconds, string what)
        {
            var watch = global::System.Diagnostics.Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < maxSeconds && !done() && !Logged.Contains("Exception"))
            {
                RunFrames(1);
                global::System.Threading.Thread.Sleep(1);
            }
            var loader = System<Systems.GameWorldLoaderSystem>();
            var state = typeof(Systems.GameWorldLoaderSystem).GetField("_worldLoadState", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(loader);
            Xunit.Assert.True(done(), $"waited for {what} (loader: {state}); logged:\n{Logged}");
        }

        // The scenes' contents: authoring singletons converted into the world, the loading screen, the camera rig.
        private static void RegisterScenes()
        {
            PlayerHost.RegisterScene(2, "WorldLoading", () =>
            {
                Authoring<BeginGameWorldLoadingSingletonAuthoring>("WorldLoading");
            });
            PlayerHost.RegisterScene(3, "Game", () =>
            {
                Authoring<GameRunningSingletonAuthoring>("GameRunning");
                Authoring<UILoadedSingletonAuthoring>("UILoaded");
                var rig = Authoring<Components.MainCameraRootProxy>("MainCameraRoot");
                var camera = new GameObject("Main Camera") { tag = "MainCamera" };
                camera.AddComponent<Camera>();
                camera.transform.SetParent(rig.transform, false);
            });
            PlayerHost.RegisterScene(4, "MissionLevel", () => { });
            PlayerHost.RegisterScene(5, "WorldUnloading", () => Authoring<BeginGameWorldUnloadingSingletonAuthoring>("WorldUnloading"));
            PlayerHost.RegisterScene(6, "CutScenes", () => { });
            PlayerHost.RegisterScene(7, "MissionLevel2", () => { });
        }

        private static GameObject Authoring<T>(string name) where T : Component
        {
            var gameObject = new GameObject(name);
            gameObject.AddComponent<T>();
            gameObject.AddComponent<ConvertToEntity>();
            return gameObject;
        }
    }
}
