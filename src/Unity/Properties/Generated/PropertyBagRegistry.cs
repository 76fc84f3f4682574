/*
 * Registers 53 property bags with Unity.Properties when the player starts, one per listed type, so
 * the property system can visit those components, singletons, save-data structs and collections. A
 * single static method runs through Unity's runtime-initialize hook and passes a new bag instance
 * to PropertyBag.Register on each line. Nothing else shares state with it, and it keeps no state
 * of its own after it returns.
 */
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
    /// Holds no instance state; its only member is the static Initialize method, so the class never
    /// needs to be constructed.
    /// </summary>
    internal class PropertyBagRegistry
    {
        #pragma warning disable

        /// <summary>
        /// Nothing in this code calls Initialize directly; Unity finds it by its attribute, so
        /// Preserve keeps managed code stripping from removing it in player builds.
        /// </summary>
        [Preserve]
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        public static void Initialize()
        {
            // Each line creates one fresh bag and hands it to PropertyBag.Register, which links
            // the bag to the container type it describes; a type with no bag registered here has
            // none from this method.
            Unity.Properties.PropertyBag.Register(new Systems_GenericWaypointsSingleton_PropertyBag());
            // Closed generic collections need their own bag per type argument list; this one
            // covers the native hash map from int to a list of WaypointData used by the waypoints
            // singleton above.
            Unity.Properties.PropertyBag.Register(new Unity_Collections_NativeParallelHashMap_2_System_Int32_Unity_Collections_LowLevel_Unsafe_UnsafeList_1_Utility_WaypointData___PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_BoidGroup_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_Smoke_PropertyBag());
            Unity.Properties.PropertyBag.Register(new UnityEngine_AnimationCurve_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_AudioDataSingleton_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_CurrentSettingsSingleton_PropertyBag());
            Unity.Properties.PropertyBag.Register(new ScriptableObjectDefinitions_MissionConfiguration_PropertyBag());
            // Nullable override structs get separate bags for the Nullable wrapper, so optional
            // sandbox and endless overrides can be visited whether or not they hold a value.
            Unity.Properties.PropertyBag.Register(new System_Nullable_1_ScriptableObjectDefinitions_ConfigOverrides_SandboxOverride__PropertyBag());
            Unity.Properties.PropertyBag.Register(new System_Nullable_1_ScriptableObjectDefinitions_ConfigOverrides_EndlessOverride__PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_DefaultSettingsSingleton_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_MissionEventDetectionSingleton_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_ObjectsUIDataMapSingleton_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_ObjectUiData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_MapIndicatorData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new UnityEngine_Color_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_PrefabsMapSingleton_PropertyBag());
            // Another closed generic map, this time from int to Entity, needed by the prefab map
            // singleton registered just above it.
            Unity.Properties.PropertyBag.Register(new Unity_Collections_NativeParallelHashMap_2_System_Int32_Unity_Entities_Entity__PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_TwitchPollTypesList_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Unity_Collections_NativeList_1_ScriptableObjectDefinitions_TwitchPollType__PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_RawComponents_LoadSceneInProgress_PropertyBag());
            Unity.Properties.PropertyBag.Register(new UnityEngine_AsyncOperation_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_RawComponents_LoadData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_UnitSaveData_PropertyBag());
            // FixedBytes16 gets its own bag, so this fixed-size byte block can be visited like the
            // save-data structs around it.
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
            Unity.Properties.PropertyBag.Register(new Utility_BoidAnimalsSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Components_Boid_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_ResourceSourcePairsSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_WaveHolderSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_WavesConfigSaved_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_ResourceSourcesSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_EnemySpawnerSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_EnemyCitizenInterestPointSaveData_PropertyBag());
            // Save-data forms of the sandbox and endless overrides are also wrapped in Nullable,
            // matching the configuration overrides registered earlier.
            Unity.Properties.PropertyBag.Register(new System_Nullable_1_ScriptableObjectDefinitions_ConfigOverrides_SandboxOverrideSaveData__PropertyBag());
            Unity.Properties.PropertyBag.Register(new System_Nullable_1_ScriptableObjectDefinitions_ConfigOverrides_EndlessOverrideSaveData__PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_DecorationsSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new ScriptableObjectDefinitions_Structs_MapObjectPlacementSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_EnemyCitizensSaveData_PropertyBag());
            Unity.Properties.PropertyBag.Register(new Utility_CaravansSaveData_PropertyBag());
            // This is the last registration; adding a new type means adding one more Register call
            // to this method.
            Unity.Properties.PropertyBag.Register(new Components_SingletonComponents_CustomResourceSingleton_PropertyBag());
        }

        #pragma warning restore
    }
}
