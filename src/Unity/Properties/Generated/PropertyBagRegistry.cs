using Components;
using Components.NativeContainerTrackers;
using Components.RawComponents;
using Components.SingletonComponents;
using Systems;
using UI;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine.Scripting;
using Unity.Entities;
using RuntimeInitializeLoadType = UnityEngine.RuntimeInitializeLoadType;
using RuntimeInitializeOnLoadMethodAttribute = UnityEngine.RuntimeInitializeOnLoadMethodAttribute;
using Utility;
using Color = UnityEngine.Color;
using AnimationCurve = UnityEngine.AnimationCurve;
using AsyncOperation = UnityEngine.AsyncOperation;

namespace Unity.Properties.Generated
{
    /// <summary>
    /// Holds the startup registration of property bags, so that visiting, serializing or inspecting
    /// these types through Unity Properties finds a ready bag instead of building one by reflection
    /// at runtime.
    /// </summary>
    internal class PropertyBagRegistry
    {
        #pragma warning disable

        /// <summary>
        /// Preserve keeps the method from being stripped by managed code stripping, since nothing
        /// in code calls it directly; the runtime only reaches it through the
        /// RuntimeInitializeOnLoadMethod attribute.
        /// </summary>
        [Preserve]
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        public static void Initialize()
        {
            // Registration order does not create dependencies between bags, because each bag
            // resolves the bags of its field types when a value is visited, not when it is
            // registered. Nested types such as float3 or FixedString64Bytes can therefore appear
            // after the records that contain them. All registrations must still finish before any
            // save, load or inspection code visits these types.
            Unity.Properties.PropertyBag.Register(new Systems_GenericWaypointsSingleton_PropertyBag());
            // Generic instantiations need their own bag for each closed type. This map from int to
            // an unsafe list of WaypointData is registered separately, and WaypointData itself is
            // registered further down; a new key or value type would need a new bag of its own.
            Unity.Properties.PropertyBag.Register(new Unity_Collections_NativeParallelHashMap_2_System_Int32_Unity_Collections_LowLevel_Unsafe_UnsafeList_1_Utility_WaypointData___PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_BoidGroup_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_Smoke_PropertyBag());
            // Unity engine types such as AnimationCurve, Color and AsyncOperation get explicit
            // bags here too, because the singletons and components that hold them are visited
            // through this registry.
            Unity.Properties.PropertyBag.Register(new UnityEngine_AnimationCurve_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_AudioDataSingleton_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_CurrentSettingsSingleton_PropertyBag());
            Unity.Properties.PropertyBag.Register(new ScriptableObjectDefinitions_MissionConfiguration_PropertyBag());
            // Nullable wrappers are registered as their own closed types. A nullable field
            // resolves to the bag for Nullable of T, not to the bag for T, so each optional
            // override, disaster state, tutorial or market record needs its own entry.
            Unity.Properties.PropertyBag.Register(new System_Nullable_1_ScriptableObjectDefinitions_ConfigOverrides_SandboxOverride__PropertyBag());
            Unity.Properties.PropertyBag.Register(new System_Nullable_1_ScriptableObjectDefinitions_ConfigOverrides_EndlessOverride__PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_DefaultSettingsSingleton_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_MissionEventDetectionSingleton_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_ObjectsUIDataMapSingleton_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_ObjectUiData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_MapIndicatorData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new UnityEngine_Color_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_PrefabsMapSingleton_PropertyBag());
            // The native container bags cover the container types as they appear in fields, such
            // as the int-to-Entity hash map in the prefabs map and the native list of poll types.
            // Any change to a container's element or key type needs a matching new registration.
            Unity.Properties.PropertyBag.Register(new Unity_Collections_NativeParallelHashMap_2_System_Int32_Unity_Entities_Entity__PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_TwitchPollTypesList_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Unity_Collections_NativeList_1_ScriptableObjectDefinitions_TwitchPollType__PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_RawComponents_LoadSceneInProgress_PropertyBag());
            Unity.Properties.PropertyBag.Register(new UnityEngine_AsyncOperation_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_RawComponents_LoadData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_SaveContainer_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_DiseaseSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_ResearchSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_ManaCounterSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_ManaDropData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_BuildingSaveData_PropertyBag());
            // The Unity.Mathematics vector and matrix types are registered once each and shared by
            // every save record and component that holds them. Removing one breaks every type that
            // stores a field of that shape, not just one record.
            Unity.Properties.PropertyBag.Register(new Unity_Mathematics_float2_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_RawComponents_ConstructionWorkCollector_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_StorageCollectorSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_TowerPlaceSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_RawComponents_RepairPersistentCollector_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_ResourcesSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_UnitSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Unity_Mathematics_float3_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Unity_Mathematics_float4_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_RawComponents_WaveUnitDisabled_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Unity_Mathematics_int2_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Unity_Mathematics_int4_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Unity_Mathematics_float2x3_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_AttackCooldown_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_RawComponents_Exploded_PropertyBag());
            // FixedString64Bytes is backed by fixed byte blocks, so its inner FixedBytes62 and
            // FixedBytes16 layout types are also registered to let a visitor reach the stored
            // bytes.
            Unity.Properties.PropertyBag.Register(new Unity_Collections_FixedString64Bytes_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Unity_Collections_FixedBytes62_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Unity_Collections_FixedBytes16_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_CitizenSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_FarmSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_RawComponents_CameraSlot_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_CurrentSessionTimeSingleton_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_PopulationTickSingleton_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_FoodConsumingTickSingleton_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_RawComponents_CurrentFood_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_RawComponents_CurrentResources_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_RawComponents_CurrentMoney_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_RawComponents_CurrentWood_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_RawComponents_CurrentStone_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_RawComponents_CurrentIron_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_RawComponents_CurrentSouls_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_ResourceStatData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_RawComponents_CurrentBones_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_RawComponents_CurrentSpirit_PropertyBag());
            // Only the nullable Tutorial type is registered here, which matches how it is held: as
            // an optional value.
            Unity.Properties.PropertyBag.Register(new System_Nullable_1_Components_SingletonComponents_Tutorial__PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_KilledEnemiesCounterSingleton_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_NavigationAgentSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_TreeSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_BerryBushSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_CorpseSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_WallMergeSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_WorkersPrioritySaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_MissionsSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_TriggeredWinTriggerElement_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_TriggeredMessageTriggerElement_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_EventTriggersSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_PulledTriggersElement_PropertyBag());
            Unity.Properties.PropertyBag.Register(new ScriptableObjectDefinitions_EventTrigger_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_PulledInnerTriggersElement_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_ArmyTrainingSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new System_Nullable_1_Utility_MarketSaveData__PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_PickableResourcesSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Unity_Mathematics_int3_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_PickableDropRequestSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_GlobalRepairSingleton_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_SimpleAnimalsSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_AnimalTarget_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_BoidAnimalsSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_Boid_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_ResourceSourcePairsSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_WaveHolderSaveData_PropertyBag());
            // The wave configuration is a nested record. The outer saved config, each saved wave,
            // its dynamic data, components, subwaves and spawn point groups each need their own
            // bag, along with the runtime dynamic data types from Systems that the saved records
            // embed.
            Unity.Properties.PropertyBag.Register(new Utility_WavesConfigSaved_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_WavesConfigSaved_WaveSaved_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_WavesConfigSaved_WaveDynamicDataSaved_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_WavesConfigSaved_WaveComponentSaved_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Systems_WaveComponentDynamicData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Systems_WaveUnitsData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_WavesConfigSaved_SubWaveSaved_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Systems_SubWaveDynamicData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_WavesConfigSaved_WaveSpawnPointGroupsSaved_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_WavesConfigSaved_WaveSpawnPointsSaved_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_WayTrackSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_UnitQueueCommandSave_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_UnitQueueCommandItem_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_ResourcesDeliveredSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_GhostCitizenReferenceSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_ResourcesStatisticSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new UI_ResourcesStatisticContainer_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_FormationSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_FormationSquadSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_ResourceSourcesSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_EnemySpawnerSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_EnemyCitizenInterestPointSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new System_Nullable_1_ScriptableObjectDefinitions_ConfigOverrides_SandboxOverrideSaveData__PropertyBag());
            Unity.Properties.PropertyBag.Register(new System_Nullable_1_ScriptableObjectDefinitions_ConfigOverrides_EndlessOverrideSaveData__PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_DecorationsSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new ScriptableObjectDefinitions_Structs_MapObjectPlacementSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_EnemyCitizensSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_CaravansSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_CustomResourceSingleton_PropertyBag());
            // The disaster config and each saved disaster are registered alongside the nullable
            // current, start and end disaster singletons. Nullable values count as present only
            // when the value is set, so a save with no active disaster still resolves through
            // these bags.
            Unity.Properties.PropertyBag.Register(new ScriptableObjectDefinitions_DisastersConfigSaved_PropertyBag());
            Unity.Properties.PropertyBag.Register(new ScriptableObjectDefinitions_DisastersConfigSaved_DisasterSaved_PropertyBag());
            Unity.Properties.PropertyBag.Register(new System_Nullable_1_Systems_CurrentDisasterSingleton__PropertyBag());
            Unity.Properties.PropertyBag.Register(new System_Nullable_1_Systems_StartDisasterSingleton__PropertyBag());
            Unity.Properties.PropertyBag.Register(new System_Nullable_1_Systems_EndDisasterSingleton__PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_WaypointSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_WaypointData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new System_Nullable_1_UI_Sandbox_SandboxAttackSetSaved__PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_TwitchPollSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_AchievementsSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_RawComponents_RestartData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_RawComponents_UnloadSceneInProgress_PropertyBag());
            // Path request queues for both friendly and enemy agents are covered, so both native
            // container trackers can be visited in the same way.
            Unity.Properties.PropertyBag.Register(new Components_NativeContainerTrackers_PathRequestQueue_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_NativeContainerTrackers_PathRequestQueueEnemy_PropertyBag());
        }

        #pragma warning restore
    }
}
