/*
 * Holds the research state as one shared native container singleton. It keeps the current research
 * id, speed and progress, the completed buildings and researches, research settings by id,
 * training time modifiers and pickable spawn data per object id. Instantiate allocates the
 * container once and registers it; then NewGameInitialize or LoadGameInitialize clears and fills
 * it, and GetSaveData reads it back. Both initializers rebuild research settings and pickable
 * spawn data from configuration. The new-game path seeds completion from the initial map objects
 * and sandbox cheats, and the load path restores the saved values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Components.RawComponents;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.ConfigOverrides;
using ScriptableObjectDefinitions.Structs;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Utility;
using Utility.EnumsStorage;
using Utility.InterfacesStorage;
using Utility.NativeContainers;

namespace Components.SharedContainerSingletons
{
    [Serializable]
    public class ResearchContainerSingleton : SharedNativeHandler<ResearchContainer>
    {
        public static ResearchContainerSingleton Instantiate(SystemBase system,
            NativeParallelHashMap<int, Entity> prefabMap, CurrentSettingsSingleton gameSettings)
        {
            // A second call logs an error and returns the existing singleton, so no second set of
            // persistent containers is allocated.
            if (system.HasSingleton<ResearchContainerSingleton>())
            {
                Debug.LogError("Instantiate duplicate singleton.");
                return system.GetSingleton<ResearchContainerSingleton>();
            }

            // The spawn multi map gets a hundred slots per prefab-map slot; for example, a
            // capacity of 256 gives 25600, because one object id can hold several entries.
            int pickableSpawnCapacity = prefabMap.Capacity * 100;
            // The research set and the settings map are sized to the number of configured
            // researches.
            int researchCapacity = gameSettings.missionDifficultyConfiguration.researchConfig.researches.Length;
            // The starting values match Clear: no current research (-1), speed 1 and progress 0.
            var newInstance = new ResearchContainerSingleton()
            {
                Container = new ResearchContainer()
                {
                    CurrentResearchId = new NativeReference<int>(Allocator.Persistent) {Value = -1},
                    ResearchSpeed = new NativeReference<float>(Allocator.Persistent) {Value = 1},
                    ResearchProgress = new NativeReference<float>(Allocator.Persistent) {Value = 0},
                    
                    CompleteBuildings = new NativeParallelHashSet<int>(prefabMap.Capacity, Allocator.Persistent),
                    CompleteResearches = new NativeParallelHashSet<int>(researchCapacity, Allocator.Persistent),
                    ResearchSettingMap = new NativeParallelHashMap<int, ResearchSetting>(researchCapacity, Allocator.Persistent),
                    TrainingTimeModify = new NativeParallelHashMap<int, float>(prefabMap.Capacity, Allocator.Persistent),
                    PickableSpawnDataMap = new NativeParallelMultiHashMap<int, PickableSpawnData>(pickableSpawnCapacity, Allocator.Persistent)
                }
            };

            // Passed to the shared-container utility with the entity manager; the methods below
            // reach it through GetSingleton.
            SharedNativeContainersUtility.CreateSharedContainer<ResearchContainer, ResearchContainerSingleton>(system.EntityManager, newInstance);
            return newInstance;
        }

        public static void NewGameInitialize(SystemBase system, NativeParallelHashMap<int, Entity> prefabMap, CurrentSettingsSingleton gameSettings)
        {
            // Instantiate must have run first, because GetSingleton needs the singleton to exist.
            var container = system.GetSingleton<ResearchContainerSingleton>().Container;
            
            // Clear container in case of wrong initial of 2 calls
            Clear(container);
            
            // Initial prefab map is not clear during new game and skirmish settings apply
            // So we can add initial research by map starter data
            NativeParallelHashSet<int> completeBuildings = container.CompleteBuildings;
            EntityManager manager = system.EntityManager;
            // Each initial map object marks its building complete, and so do up to two earlier
            // levels found through PreviousLevel. For example, a level-3 prefab whose previous
            // level points to a level-1 prefab adds all three ids.
            foreach (MapObjectSpawn spawn in gameSettings.missionDifficultyConfiguration.mapGenerator.data.initialMapObjects)
            {
                completeBuildings.Add(spawn.placement.objectId);
                
                // The prefabMap indexer needs every initial object id and every previous-level id
                // to be a key; a missing key throws.
                Entity entity = prefabMap[spawn.placement.objectId];
                if (manager.HasComponent<PreviousLevel>(entity))
                {
                    int previousObjectId = manager.GetComponentData<PreviousLevel>(entity).objectId;
                    completeBuildings.Add(previousObjectId);

                    entity = prefabMap[previousObjectId];
                    if (manager.HasComponent<PreviousLevel>(entity))
                    {
                        previousObjectId = manager.GetComponentData<PreviousLevel>(entity).objectId;
                        completeBuildings.Add(previousObjectId);
                    }
                }
            }

            // Runs after Clear, so settings left from an earlier game cannot be reported as
            // duplicates.
            InitializeResearchSettings(container, gameSettings.missionDifficultyConfiguration.researchConfig.researches);
            InitializePickableSettings(system, gameSettings, container, prefabMap);

            // Cheat completion applies only to Sandbox missions with at least one tier flag on.
            // Comparing with true makes a missing sandbox override count as off.
            if (gameSettings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox &&
                (gameSettings.sandboxOverride?.cheats.tier1ResearchesFinished == true ||
                 gameSettings.sandboxOverride?.cheats.tier2ResearchesFinished == true ||
                 gameSettings.sandboxOverride?.cheats.tier3ResearchesFinished == true))
            {
                // Every loaded setting is checked, and it is added when its tier matches any
                // enabled flag. With tier1 and tier3 on, Tier1 and Tier3 researches are completed
                // and Tier2 is left. Only ids in ResearchSettingMap can be marked, so ids of zero
                // or below never are.
                NativeArray<ResearchSetting> researchSettings = container.ResearchSettingMap.GetValueArray(Allocator.Temp);
                for (int i = 0; i < researchSettings.Length; i++)
                {
                    bool shouldAddToCompleted = false;
                    SandboxOverride? sandbox = gameSettings.sandboxOverride;
                    if (sandbox?.cheats.tier1ResearchesFinished == true)
                    {
                        shouldAddToCompleted |= researchSettings[i].tier is ResearchTier.Tier1;
                    }

                    if (sandbox?.cheats.tier2ResearchesFinished == true)
                    {
                        shouldAddToCompleted |= researchSettings[i].tier is ResearchTier.Tier2;
                    }

                    if (sandbox?.cheats.tier3ResearchesFinished == true)
                    {
                        shouldAddToCompleted |= researchSettings[i].tier is ResearchTier.Tier3;
                    }

                    if (shouldAddToCompleted)
                    {
                        container.CompleteResearches.Add(researchSettings[i].id);
                    }
                }
            }
        }
        
        public static void LoadGameInitialize(SystemBase system, NativeParallelHashMap<int, Entity> prefabMap, CurrentSettingsSingleton gameSettings, ref LoadData loadData)
        {
            var container = system.GetSingleton<ResearchContainerSingleton>().Container;
            
            // Clear container in case of wrong initial of 2 calls
            Clear(container);
            
            // Settings come from configuration, not from the save; only the progress values and
            // completion sets below are restored.
            InitializeResearchSettings(container, gameSettings.missionDifficultyConfiguration.researchConfig.researches);
            InitializePickableSettings(system, gameSettings, container, prefabMap);

            // Overwrites the defaults set by Clear with the saved id, speed and progress.
            container.CurrentResearchId.Value = loadData.LoadedData.research.currentResearchId;
            container.ResearchSpeed.Value = loadData.LoadedData.research.speed;
            container.ResearchProgress.Value = loadData.LoadedData.research.progress;

            int[] completeBuildings = loadData.LoadedData.research.completeBuildings;
            // A null array is skipped, so the set stays empty after Clear.
            if (completeBuildings != null)
            {
                foreach (int completeBuilding in completeBuildings)
                {
                    container.CompleteBuildings.Add(completeBuilding);
                }
            }

            int[] completeResearches = loadData.LoadedData.research.completeResearches;
            // As with buildings, a null list leaves the completed researches empty.
            if (completeResearches != null)
            {
                foreach (int completeResearch in completeResearches)
                {
                    container.CompleteResearches.Add(completeResearch);
                }
            }
        }

        public static ResearchSaveData GetSaveData(SystemBase system)
        {
            SharedNativeContainersUtility.CompleteDependencies<ResearchContainerSingleton>(system);
            var container = system.GetSingleton<ResearchContainerSingleton>().Container;
            
            ResearchSaveData saveData = new ResearchSaveData
            {
                currentResearchId = container.CurrentResearchId.Value,
                speed = container.ResearchSpeed.Value,
                progress = container.ResearchProgress.Value
            };

            // Each set is copied element by element into a managed array. Hash set order is not
            // defined, so the saved order is arbitrary; loading adds the values back into sets, so
            // the order does not matter.
            NativeArray<int> completeBuildings = container.CompleteBuildings.ToNativeArray(Allocator.Temp);
            saveData.completeBuildings = new int[completeBuildings.Length];
            for (int i = 0; i < completeBuildings.Length; i++)
            {
                saveData.completeBuildings[i] = completeBuildings[i];
            }
            
            NativeArray<int> completeResearches = container.CompleteResearches.ToNativeArray(Allocator.Temp);
            saveData.completeResearches = new int[completeResearches.Length];
            for (int i = 0; i < completeResearches.Length; i++)
            {
                saveData.completeResearches[i] = completeResearches[i];
            }

            return saveData;
        }

        /// <summary>
        /// Resets every part of the container to the state Instantiate creates, so either
        /// initializer can run on a container that has already been filled.
        /// </summary>
        private static void Clear(ResearchContainer researchContainer)
        {
            researchContainer.CompleteBuildings.Clear();
            researchContainer.CompleteResearches.Clear();
            researchContainer.ResearchSettingMap.Clear();
            researchContainer.TrainingTimeModify.Clear();
            researchContainer.PickableSpawnDataMap.Clear();
            researchContainer.ResearchProgress.Value = 0;
            researchContainer.ResearchSpeed.Value = 1;
            researchContainer.CurrentResearchId.Value = -1;
        }

        private static void InitializeResearchSettings(ResearchContainer researchContainer, ResearchItem[] researches)
        {
            foreach (ResearchItem item in researches)
            {
                ResearchSetting setting = item.researchSetting;
                // Ids of zero or below are skipped, so such research never enters the map.
                if (setting.id <= 0) continue;

                // On a duplicate id the first setting is kept and the later one is only logged.
                if (researchContainer.ResearchSettingMap.ContainsKey(setting.id))
                    Debug.LogError($"Duplicate research id '{item.researchSetting.id}");
                else
                    researchContainer.ResearchSettingMap.Add(setting.id, setting);
            }
        }

        private static void InitializePickableSettings(SystemBase system, CurrentSettingsSingleton gameSettings, ResearchContainer researchContainer, NativeParallelHashMap<int, Entity> prefabMap)
        {
            // Default settings
            ManaSettings manaSettings = gameSettings.globalSettings.data.manaSettings;
            // Default random drop built from the global mana settings; the group counts are zero
            // and only the random fields carry values.
            PickableSpawnData defaultSpawn = new PickableSpawnData
            {
                objectId = manaSettings.prefabId,
                spawnType = PickableSpawnType.Random,
                randomMaxCount = manaSettings.maxDropCount,
                randomChance = manaSettings.dropChance,
                
                perGroupCount = 0,
                minGroupCount = 0,
                maxGroupCount = 0,
            };
            
            // Mission pickable settings
            int missionId = gameSettings.missionConfiguration.missionId;
            List<MissionPickableDefinition> pickable = gameSettings.globalSettings.data.innerMissionEventsSettings.missionPickable;
            var missionPickableDefinitions = new List<MissionPickableDefinition>();
            // Only definitions whose missionId matches the current mission are used; several can
            // match, and each one adds its own entries.
            foreach (var missionPickable in pickable.Where(a => a.missionId == missionId))
            {
                missionPickableDefinitions.Add(missionPickable);
            }
            
            // Populate enemy map
            EntityManager manager = system.EntityManager;
            // Each prefab with both Enemy and BuildingBase gets the default mana drop. It also
            // gets one entry for each matching mission definition with a positive randomChance.
            // For example, two matching definitions, one with chance 0, give that prefab two
            // entries in total.
            foreach (var prefabId in prefabMap)
            {
                if (manager.HasComponent<Enemy>(prefabId.Value) && manager.HasComponent<BuildingBase>(prefabId.Value))
                {
                    // In a multi hash map, Add stores another value under the same key instead of
                    // replacing the earlier one.
                    researchContainer.PickableSpawnDataMap.Add(prefabId.Key, defaultSpawn);
                    foreach (MissionPickableDefinition definition in missionPickableDefinitions)
                    {
                        if (definition.totalEnemyBuilding.spawnData.randomChance > 0)
                        {
                            researchContainer.PickableSpawnDataMap.Add(prefabId.Key, definition.totalEnemyBuilding.spawnData);
                        }
                    }
                }
            }
            
            // Pickable drop
            foreach (ScriptableObjectDefinitions.MissionPickable missionPickable in missionPickableDefinitions.SelectMany(a => a.pickable))
            {
                // Each matching mission's pickable list is appended under its own objectId, on top
                // of any enemy-building entries already stored for that id.
                researchContainer.PickableSpawnDataMap.Add(missionPickable.objectId, missionPickable.spawnData);
            }
        }
    }
}
