/*
 * Frees native memory held by singletons and shared containers when the system is destroyed; its
 * update is empty, so all work happens in OnDestroy. Each container is handled only if its
 * singleton exists, and each native collection is disposed only if IsCreated is true, so teardown
 * copes with worlds where some were never set up. Cached queries and resource data are released
 * last.
 */
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Utility;
using Utility.NativeContainers;
using Attributes;
using Unity.Entities;
using UnityEngine;
using Object = System.Object;

namespace Systems
{
    public partial class DataCleanupSystem : SystemBase
    {
        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            // The prefab map is disposed before its entity is destroyed, since destroying the
            // entity alone would not free the native hash map.
            if (HasSingleton<PrefabsMapSingleton>())
            {
                var prefabsMapSingleton = this.GetSingleton<PrefabsMapSingleton>();

                if (prefabsMapSingleton.prefabsMap.IsCreated)
                {
                    prefabsMapSingleton.prefabsMap.Dispose();
                }

                EntityManager.DestroyEntity(GetSingletonEntity<PrefabsMapSingleton>());
            }
            
            if (HasSingleton<SkillsContainerSingleton>())
            {
                SharedNativeContainersUtility.DestroySharedContainer<SkillsContainer, SkillsContainerSingleton>(EntityManager);
            }
            
            if (HasSingleton<GlobalMapFriendlySingleton>())
            {
                SharedNativeContainersUtility.DestroySharedContainer<GlobalMap, GlobalMapFriendlySingleton>(EntityManager);
            }
            
            if (HasSingleton<GlobalMapEnemySingleton>())
            {
                SharedNativeContainersUtility.DestroySharedContainer<GlobalMap,GlobalMapEnemySingleton>(EntityManager);
            }

            // Shared containers managed by SharedContainersSystem are torn down by that system's
            // static helper, independent of the singleton checks.
            SharedContainersSystem.DestroySharedContainers(this);

            if (HasSingleton<CurrentSettingsSingleton>())
            {
                CurrentSettingsSingleton currentSettings = this.GetSingleton<CurrentSettingsSingleton>();

                // diseasesConfig may be null, so it is checked before IsCreated.
                if (currentSettings.missionDifficultyConfiguration.diseasesConfig != null && currentSettings.missionDifficultyConfiguration.diseasesConfig.diseasesNative.IsCreated)
                {
                    currentSettings.missionDifficultyConfiguration.diseasesConfig.diseasesNative.Dispose();
                }
                
                if (currentSettings.globalSettings.data.armorWeaponMatrixNative.IsCreated)
                {
                    currentSettings.globalSettings.data.armorWeaponMatrixNative.Dispose();
                }

                if (currentSettings.globalSettings.data.pickableSpawnsPerDamageRangeNative.IsCreated)
                {
                    currentSettings.globalSettings.data.pickableSpawnsPerDamageRangeNative.Dispose();
                }
                
                if (currentSettings.globalSettings.data.pinataPrefabsNative.IsCreated)
                {
                    currentSettings.globalSettings.data.pinataPrefabsNative.Dispose();
                }
            }
            
            ManualQueryCache.DisposeCachedQueries(EntityManager);
            ResourceUtility.Dispose();
        }

        [ExcludeFromDocs]
        protected override void OnUpdate()
        {
            
        }
    }
}
