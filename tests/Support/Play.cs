// Test support for play in a running match without its content: the singletons a loaded game holds (the match
// flag, the mission's settings, the session clock, the friendly map), set up as the loader leaves them, and the
// game's own authoring objects converted into the world by the frames that follow.
using Components.RawComponents;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using Tests.Support;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Utility.NativeContainers;

namespace Tests
{
    public abstract class PlayTest : GameTest
    {
        protected CommonConfigurationDefinition Common;
        protected CurrentSettingsSingleton Settings;
        protected GlobalMap Map;

        // The singletons of a running new game (GameWorldLoaderSystem's new-game path and RunGame); with
        // withMap, the friendly GlobalMap of a 64-cell map (32 playable, cells of 4).
        protected void StartPlay(bool withMap = false)
        {
            Common = MatchSettings.Common();
            // Options (boot scene) puts the player's main settings in use.
            Common.currentMainSettings = Common.mainSettings;
            var mission = Common.endlessMissions[0];
            Settings = new CurrentSettingsSingleton { globalSettings = Common.globalSettings, missionConfiguration = mission, isNewGame = true };
            var em = EntityManager;
            // What the boot leaves: the default settings, the objects' UI data, the prefab map.
            em.AddComponentData(em.CreateEntity(), new DefaultSettingsSingleton { сommonConfiguration = Common });
            em.AddComponentData(em.CreateEntity(), new ObjectsUIDataMapSingleton
            {
                ObjectsUIDataMap = new System.Collections.Generic.Dictionary<int, ObjectUiData>(),
                MapIndicators = new System.Collections.Generic.Dictionary<int, MapIndicatorData>()
            });
            em.SetComponentData(em.CreateEntity(typeof(PrefabsMapSingleton)),
                new PrefabsMapSingleton { prefabsMap = new NativeParallelHashMap<int, Entity>(16, Allocator.Persistent) });
            em.AddComponentData(em.CreateEntity(), Settings);
            em.CreateEntity(typeof(CurrentSessionTimeSingleton));
            em.CreateEntity(typeof(CitizensLifecycleSingleton));
            foreach (var stock in new[] { typeof(CurrentWood), typeof(CurrentStone), typeof(CurrentIron), typeof(CurrentMoney), typeof(CurrentFood) })
                em.CreateEntity(stock);
            if (withMap)
            {
                Map = new GlobalMap(64, 4, 32, Allocator.Persistent);
                Utility.SharedNativeContainersUtility.CreateSharedContainer<GlobalMap, Components.SharedContainerSingletons.GlobalMapFriendlySingleton>(em, Map);
            }
            // The game scene: the match flag, the UI's flag, the camera rig.
            em.CreateEntity(typeof(GameRunningSingleton));
            em.CreateEntity(typeof(UILoadedSingleton));
            var rig = Authoring<Components.MainCameraRootProxy>("MainCameraRoot");
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            camera.transform.SetParent(rig.transform, false);
        }

        protected Entity CameraRig => EntityManager.CreateEntityQuery(ComponentType.ReadOnly<Components.MainCameraRoot>()).GetSingletonEntity();

        // A game object with the given authoring component, converted into the world on the next frame.
        protected static T Authoring<T>(string name) where T : Component
        {
            var gameObject = new GameObject(name);
            var component = gameObject.AddComponent<T>();
            gameObject.AddComponent<ConvertToEntity>();
            return component;
        }

        // A command entity as UIInputHandler makes it: CommandDataTag, the command tag, its parameter.
        protected Entity Command<T>(int parameter = -1, Entity target = default) where T : struct, IComponentData
        {
            var em = EntityManager;
            var command = em.CreateEntity(typeof(Components.Commands.CommandDataTag), typeof(T));
            em.AddComponentData(command, new Components.Commands.CommandParameterData { parameter = parameter });
            if (target != Entity.Null)
                em.AddComponentData(command, new Components.Commands.CommandTargetData { value = target });
            return command;
        }

        protected T Singleton<T>() where T : struct, IComponentData => EntityManager.CreateEntityQuery(ComponentType.ReadOnly<T>()).GetSingleton<T>();
    }
}
