/*
 * Creates the singleton that stores mana drops in a multi-hash map keyed by object id, restores it
 * from save data and exports it for saving. Instantiate must run before the load and save calls,
 * which fetch the singleton directly.
 */
using System;
using Components.RawComponents;
using Components.SingletonComponents;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Utility;
using Utility.NativeContainers;

namespace Components.SharedContainerSingletons
{
    [Serializable]
    public class ManaCounterSingleton : SharedNativeHandler<ManaCounterContainer>
    {
        public static ManaCounterSingleton Instantiate(SystemBase system, NativeParallelHashMap<int, Entity> prefabMap)
        {
            // A duplicate call logs an error and returns the existing singleton instead of
            // creating another.
            if (system.HasSingleton<ManaCounterSingleton>())
            {
                Debug.LogError("Instantiate duplicate singleton.");
                return system.GetSingleton<ManaCounterSingleton>();
            }
            
            // Reserves 100 entries for each slot of prefab map capacity; a capacity of 64 gives
            // 6400.
            var initialSize = prefabMap.Capacity * 100;
            
            var singleton = new ManaCounterSingleton()
            {
                Container = new ManaCounterContainer()
                {
                    ManaDropMap = new NativeParallelMultiHashMap<int, ManaDropData>(initialSize, Allocator.Persistent),
                }
            };
            
            SharedNativeContainersUtility.CreateSharedContainer<ManaCounterContainer, ManaCounterSingleton>(system.EntityManager, singleton);
            return singleton;
        }

        public static void LoadGameInitialize(SystemBase system, ref LoadData loadData)
        {
            if (loadData.LoadedData.manaCounter == null)
            {
                // With no mana data in the save, the map keeps its current contents.
                return;
            }

            var container = system.GetSingleton<ManaCounterSingleton>().Container;
            
            container.ManaDropMap.Clear();

            // Saves older than version 4 clear the map and restore nothing.
            if (loadData.LoadedData.saveVersion < 4)
            {
                return;
            }

            var resolveManaPrefabId = system
                .GetSingleton<CurrentSettingsSingleton>()
                .globalSettings.data.manaSettings.prefabId;
                
            
            for (int i = 0; i < loadData.LoadedData.manaCounter.Length; i++)
            {
                var item = loadData.LoadedData.manaCounter[i];

                //resolve mana in version 4
                if (loadData.LoadedData.saveVersion < 5)
                {
                    // For version 4 saves, the object id inside each drop is replaced by the
                    // configured mana prefab id; the map key is kept as saved.
                    item.manaDropData.objectId = resolveManaPrefabId;
                }
                
                // The map is a multi-map, so several drops under one key are all kept.
                container.ManaDropMap.Add(item.objectId, item.manaDropData);
            }
        }

        public static ManaCounterSaveData[] GetSaveData(SystemBase system)
        {
            // Completes jobs registered on this container before reading it.
            SharedNativeContainersUtility.CompleteDependencies<ManaCounterSingleton>(system);
            
            var container = system.GetSingleton<ManaCounterSingleton>().Container;
            var items = container.ManaDropMap.GetKeyValueArrays(Allocator.Temp);
            var saveData = new ManaCounterSaveData[items.Length];
                
            for (int i = 0;  i< items.Length; i++)
            {
                saveData[i] = new ManaCounterSaveData()
                {
                    objectId = items.Keys[i],
                    manaDropData = items.Values[i]
                };
            }
            
            return saveData;
        }
    }
}
