/*
 * Tears down a running game world once a BeginGameWorldUnloadingSingleton entity appears, then
 * asks for a scene load. OnUpdate keeps a fixed order. It finishes all jobs and flushes the two
 * command buffer systems. It then destroys every entity outside a kept set of singletons and
 * prefabs. Before the settings singleton is destroyed, its native containers are freed and its
 * cutscene assets released. Leftover components are stripped, reloadable systems are rebuilt and
 * mission event systems are removed. It ends by creating a LoadSceneData entity, and OnStopRunning
 * then disposes cached queries and resource data.
 */
using Components;
using Components.NativeContainerTrackers;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SystemStateComponents;
using Systems.ComponentSystemGroups;
using Unity.Entities;
using Unity.Collections;
using UnityEngine;
using Utility;
using Utility.InterfacesStorage;
using ScriptableObjectDefinitions;
using Unity.Jobs;
using UnityEngine.SceneManagement;
using Utility.NativeContainers;
using Components.SingletonComponents;

namespace Systems
{
    [UpdateInGroup(typeof(PresentationSystemGroup))]
    public partial class GameWorldUnloaderSystem : SystemBase
    {
        /// <summary>
        /// Matches every entity, disabled ones included, that has none of the kept singleton,
        /// loader and prefab types. It is used first for the bulk destroy and then to find entities
        /// that DestroyEntity left behind with leftover components.
        /// </summary>
        private EntityQuery _cleanupQuery;
        /// <summary>
        /// Matches entities holding at least one of the cache state, task and modifier types, still
        /// skipping the kept singletons. Unlike _cleanupQuery, RestartData is not in its exclusion
        /// list, so a RestartData entity is destroyed only if it also has one of the listed types.
        /// </summary>
        private EntityQuery _postCleanupQuery;

        /// <summary>
        /// Builds both queries once. Their exclusion lists decide which entities outlive the
        /// unload, so a type that must survive has to appear in both lists.
        /// </summary>
        protected override void OnCreate()
        {
        // Prefab is in the exclusion list, so prefab entities are not destroyed. IncludeDisabled
        // makes disabled entities match as well.
        _cleanupQuery = GetEntityQuery(new EntityQueryDesc()
            {
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<UnitCacheSingleton>(),
                    ComponentType.ReadOnly<ResourceStatSingleton>(),
                    ComponentType.ReadOnly<FormationEnvironmentSingleton>(),
                    ComponentType.ReadOnly<NavObstacleCacheSingleton>(),
                    ComponentType.ReadOnly<PlayerUnitsSpatialMapSingleton>(),
                    ComponentType.ReadOnly<PlayerBuildingsSpatialMapSingleton>(),
                    ComponentType.ReadOnly<RayObstacleCacheSingleton>(),
                    ComponentType.ReadOnly<BuildingCacheSingleton>(),
                    ComponentType.ReadOnly<ResearchContainerSingleton>(),
                    ComponentType.ReadOnly<ManaCounterSingleton>(),
                    ComponentType.ReadOnly<UiIndicatorsBufferSingleton>(),
                    ComponentType.ReadOnly<PathRequestQueue>(),
                    ComponentType.ReadOnly<PathRequestQueueEnemy>(),
                    ComponentType.ReadOnly<BeginGameWorldUnloadingSingleton>(),
                    ComponentType.ReadOnly<CurrentSettingsSingleton>(),
                    ComponentType.ReadOnly<GlobalMapFriendlySingleton>(),
                    ComponentType.ReadOnly<GlobalMapEnemySingleton>(),
                    ComponentType.ReadOnly<DefaultSettingsSingleton>(),
                    ComponentType.ReadOnly<AudioDataSingleton>(),
                    ComponentType.ReadOnly<PrefabsMapSingleton>(),
                    ComponentType.ReadOnly<SkillsContainerSingleton>(),
                    ComponentType.ReadOnly<TwitchPollSingleton>(),
                    ComponentType.ReadOnly<AchievementsDataSingleton>(),
                    ComponentType.ReadOnly<PermanentModifiersSingleton>(),
                    ComponentType.ReadOnly<ObjectsUIDataMapSingleton>(),
                    ComponentType.ReadOnly<Audio.AudioManager>(),
                    ComponentType.ReadOnly<LoadData>(),
                    ComponentType.ReadOnly<RestartData>(),
                    ComponentType.ReadOnly<ThreadRandomSingleton>(),
                    ComponentType.ReadOnly<Prefab>(),
                },
                Options = EntityQueryOptions.IncludeDisabled
            });

            _postCleanupQuery = GetEntityQuery(new EntityQueryDesc()
            {
                Any = new ComponentType[]
                {
                    ComponentType.ReadOnly<NavObstacleCacheState>(),
                    ComponentType.ReadOnly<BuildingCacheState>(),
                    ComponentType.ReadOnly<ParentBuildingState>(),
                    ComponentType.ReadOnly<RayObstacleCacheState>(),
                    ComponentType.ReadOnly<UnitCacheState>(),
                    ComponentType.ReadOnly<UnitTotalCacheState>(),
                    ComponentType.ReadOnly<BuildingAffectorCalculateTask>(),
                    ComponentType.ReadOnly<AffectedBuildings>(),
                    ComponentType.ReadOnly<BuildingFoodConsumingModifiersClearTask>(),
                    ComponentType.ReadOnly<BuildingFoodConsumingModifiersCalculateTask>(),
                    ComponentType.ReadOnly<BuildingMaxHousematesModifiersClearTask>(),
                    ComponentType.ReadOnly<BuildingMaxHousematesModifiersCalculateTask>(),
                    ComponentType.ReadOnly<BuildingProduceSpeedModifiersClearTask>(),
                    ComponentType.ReadOnly<BuildingProduceSpeedModifiersCalculateTask>(),
                    ComponentType.ReadOnly<FoodConsumingModifier>(),
                    ComponentType.ReadOnly<MaxHousematesModifier>(),
                    ComponentType.ReadOnly<ProduceSpeedModifier>(),
                    ComponentType.ReadOnly<UnitTrainingProcess>(),
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<UnitCacheSingleton>(),
                    ComponentType.ReadOnly<ResourceStatSingleton>(),
                    ComponentType.ReadOnly<FormationEnvironmentSingleton>(),
                    ComponentType.ReadOnly<NavObstacleCacheSingleton>(),
                    ComponentType.ReadOnly<PlayerUnitsSpatialMapSingleton>(),
                    ComponentType.ReadOnly<PlayerBuildingsSpatialMapSingleton>(),
                    ComponentType.ReadOnly<RayObstacleCacheSingleton>(),
                    ComponentType.ReadOnly<BuildingCacheSingleton>(),
                    ComponentType.ReadOnly<PathRequestQueue>(),
                    ComponentType.ReadOnly<PathRequestQueueEnemy>(),
                    ComponentType.ReadOnly<ResearchContainerSingleton>(),
                    ComponentType.ReadOnly<ManaCounterSingleton>(),
                    ComponentType.ReadOnly<UiIndicatorsBufferSingleton>(),
                    ComponentType.ReadOnly<BeginGameWorldUnloadingSingleton>(),
                    ComponentType.ReadOnly<CurrentSettingsSingleton>(),
                    ComponentType.ReadOnly<GlobalMapFriendlySingleton>(),
                    ComponentType.ReadOnly<GlobalMapEnemySingleton>(),
                    ComponentType.ReadOnly<DefaultSettingsSingleton>(),
                    ComponentType.ReadOnly<AudioDataSingleton>(),
                    ComponentType.ReadOnly<PrefabsMapSingleton>(),
                    ComponentType.ReadOnly<SkillsContainerSingleton>(),
                    ComponentType.ReadOnly<TwitchPollSingleton>(),
                    ComponentType.ReadOnly<AchievementsDataSingleton>(),
                    ComponentType.ReadOnly<PermanentModifiersSingleton>(),
                    ComponentType.ReadOnly<ObjectsUIDataMapSingleton>(),
                    ComponentType.ReadOnly<Audio.AudioManager>(),
                    ComponentType.ReadOnly<LoadData>(),
                    ComponentType.ReadOnly<ThreadRandomSingleton>(),
                    ComponentType.ReadOnly<Prefab>(),
                },
                Options = EntityQueryOptions.IncludeDisabled
            });
            
            // The system only updates while a BeginGameWorldUnloadingSingleton exists. OnUpdate
            // destroys that entity, so one request gives one unload pass.
            RequireSingletonForUpdate<BeginGameWorldUnloadingSingleton>();
        }

        protected override void OnUpdate()
        {
            // Completing all jobs first keeps scheduled jobs from touching entities or native
            // containers that the later steps destroy or dispose.
            EntityManager.CompleteAllJobs();

            // Running both command buffer systems by hand plays back commands already recorded.
            // Otherwise they would play back later against entities that are about to be
            // destroyed.
            World.GetExistingSystem<ChangeCommandBufferSystem>().Update();
            World.GetExistingSystem<DestroyCommandBufferSystem>().Update();
            // DestroyEntity does not fully remove an entity that has system state components. Such
            // an entity stays, keeping only those components, until the job below strips them.
            EntityManager.DestroyEntity(_cleanupQuery);
            // Runs after the bulk destroy to catch any entity that still matches the cache, task
            // or modifier types. The exclusion list keeps the same singletons alive.
            EntityManager.DestroyEntity(_postCleanupQuery);
            // GetSingletonEntity requires exactly one matching entity. RequireSingletonForUpdate
            // guarantees there is at least one whenever this runs.
            EntityManager.DestroyEntity(GetEntityQuery(ComponentType.ReadOnly(typeof(BeginGameWorldUnloadingSingleton))).GetSingletonEntity());
            
            // Neither query destroys the friendly or enemy global map singletons, so their shared
            // containers are freed explicitly here.
            Utility.SharedNativeContainersUtility.DestroySharedContainer<GlobalMap, GlobalMapFriendlySingleton>(EntityManager);
            Utility.SharedNativeContainersUtility.DestroySharedContainer<GlobalMap, GlobalMapEnemySingleton>(EntityManager);

            // CurrentSettingsSingleton is excluded from both queries, so it is still readable
            // after the bulk destroy. It is destroyed only after its containers and assets are
            // released.
            var settings = this.GetSingleton<CurrentSettingsSingleton>();

            // Cutscene assets are released while the settings that hold their references can still
            // be read.
            UnloadCutScenes(settings);
            
            var data = settings.globalSettings.data;
            
            // Each native container is checked with IsCreated before Dispose. A container that was
            // never allocated is skipped instead of being disposed.
            if (data.armorWeaponMatrixNative.IsCreated)
            {
                data.armorWeaponMatrixNative.Dispose();
            }

            if(data.pickableSpawnsPerDamageRangeNative.IsCreated)
            {
                data.pickableSpawnsPerDamageRangeNative.Dispose();
            }
            
            if(data.pinataPrefabsNative.IsCreated)
            {
                data.pinataPrefabsNative.Dispose();
            }
            
            // The diseases container lives under the mission difficulty configuration rather than
            // the global data. It follows the same check-then-dispose rule.
            if (settings.missionDifficultyConfiguration.diseasesConfig.diseasesNative.IsCreated)
            {
                settings.missionDifficultyConfiguration.diseasesConfig.diseasesNative.Dispose();
            }

            // The three curve containers are freed in the same guarded way as the other
            // containers.
            if (data.winLoseMoveCurveBlittable.IsCreated)             {
                data.winLoseMoveCurveBlittable.Dispose();
            }

            if (data.meteoriteExplosionCameraShakeCurveBlittable.IsCreated)
            {
                data.meteoriteExplosionCameraShakeCurveBlittable.Dispose();
            }

            if (data.meteoriteFlyCameraShakeCurveBlittable.IsCreated)
            {
                data.meteoriteFlyCameraShakeCurveBlittable.Dispose();
            }
            
            // The settings entity is destroyed only now, once nothing below needs to read it.
            EntityManager.DestroyEntity(GetEntityQuery(ComponentType.ReadOnly(typeof(CurrentSettingsSingleton))).GetSingletonEntity());
            
            // After DestroySharedContainers, the skills container is reset with ResetToInitial,
            // but only if its singleton still exists.
            SharedContainersSystem.DestroySharedContainers(this);
            if (HasSingleton<SkillsContainerSingleton>())
            {
                var skillsContainer = Utility.SharedNativeContainersUtility.GetContainer<SkillsContainer, SkillsContainerSingleton>(this);
                skillsContainer.ResetToInitial(this);
            }
            
            // Both TempJob allocations are disposed right after playback below.
            var commandBuffer = new EntityCommandBuffer(Allocator.TempJob);
            // Captured after the destroy, so this holds the entities that DestroyEntity left
            // behind, still carrying components it could not remove.
            var cleanupEntities = _cleanupQuery.ToEntityArray(Allocator.TempJob);
            
            // Read-only buffer lookups let the job test for the dynamic buffer types and read
            // UnitTrainingProcess elements.
            var affectedBuildings = GetBufferFromEntity<AffectedBuildings>(true);
            var foodConsumingModifier = GetBufferFromEntity<FoodConsumingModifier>(true);
            var mxHousematesModifier = GetBufferFromEntity<MaxHousematesModifier>(true);
            var produceSpeedModifier = GetBufferFromEntity<ProduceSpeedModifier>(true);
            var unitTrainingProcess = GetBufferFromEntity<UnitTrainingProcess>(true);

            // Run executes the lambda at once on the main thread. Removals are recorded into
            // commandBuffer rather than applied while the array is being walked.
            Job.WithCode(() =>
            {
                for (int index = 0; index < cleanupEntities.Length; index++)
                {
                    var entity = cleanupEntities[index];
                    // Each removal is guarded by a HasComponent check. When an entity left behind
                    // by DestroyEntity loses its last system state component on playback, Entities
                    // finishes destroying it.
                    if(HasComponent<BuildingCacheState>(entity))
                    {
                        commandBuffer.RemoveComponent<BuildingCacheState>(entity);
                    }
                    if(HasComponent<ParentBuildingState>(entity))
                    {
                        commandBuffer.RemoveComponent<ParentBuildingState>(entity);
                    }
                    if(HasComponent<NavObstacleCacheState>(entity))
                    {
                        commandBuffer.RemoveComponent<NavObstacleCacheState>(entity);
                    }
                    if(HasComponent<RayObstacleCacheState>(entity))
                    {
                        commandBuffer.RemoveComponent<RayObstacleCacheState>(entity);
                    }
                    if(HasComponent<UnitCacheState>(entity))
                    {
                        commandBuffer.RemoveComponent<UnitCacheState>(entity);
                    }
                    if(HasComponent<UnitTotalCacheState>(entity))
                    {
                        commandBuffer.RemoveComponent<UnitTotalCacheState>(entity);
                    }
                    if(HasComponent<BuildingAffectorCalculateTask>(entity))
                    {
                        commandBuffer.RemoveComponent<BuildingAffectorCalculateTask>(entity);
                    }
                    if(HasComponent<BuildingFoodConsumingModifiersClearTask>(entity))
                    {
                        commandBuffer.RemoveComponent<BuildingFoodConsumingModifiersClearTask>(entity);
                    }
                    if(HasComponent<BuildingFoodConsumingModifiersCalculateTask>(entity))
                    {
                        commandBuffer.RemoveComponent<BuildingFoodConsumingModifiersCalculateTask>(entity);
                    }
                    if(HasComponent<BuildingMaxHousematesModifiersClearTask>(entity))
                    {
                        commandBuffer.RemoveComponent<BuildingMaxHousematesModifiersClearTask>(entity);
                    }
                    if(HasComponent<BuildingMaxHousematesModifiersCalculateTask>(entity))
                    {
                        commandBuffer.RemoveComponent<BuildingMaxHousematesModifiersCalculateTask>(entity);
                    }
                    if(HasComponent<BuildingProduceSpeedModifiersClearTask>(entity))
                    {
                        commandBuffer.RemoveComponent<BuildingProduceSpeedModifiersClearTask>(entity);
                    }
                    if(HasComponent<BuildingProduceSpeedModifiersCalculateTask>(entity))
                    {
                        commandBuffer.RemoveComponent<BuildingProduceSpeedModifiersCalculateTask>(entity);
                    }
                    // The audio source types are stripped here, although they do not appear in
                    // _postCleanupQuery's list.
                    if(HasComponent<PlayingAudioSource>(entity))
                    {
                        commandBuffer.RemoveComponent<PlayingAudioSource>(entity);
                    }
                    if(HasComponent<MovingAudioSource>(entity))
                    {
                        commandBuffer.RemoveComponent<MovingAudioSource>(entity);
                    }
                    if(HasComponent<ClearPlayingAudioSourceTask>(entity))
                    {
                        commandBuffer.RemoveComponent<ClearPlayingAudioSourceTask>(entity);
                    }
                    // Dynamic buffer types are tested through the BufferFromEntity lookups instead
                    // of HasComponent.
                    if (affectedBuildings.HasComponent(entity))
                    {
                        commandBuffer.RemoveComponent<AffectedBuildings>(entity);
                    }
                    if (foodConsumingModifier.HasComponent(entity))
                    {
                        commandBuffer.RemoveComponent<FoodConsumingModifier>(entity);
                    }
                    if (mxHousematesModifier.HasComponent(entity))
                    {
                        commandBuffer.RemoveComponent<MaxHousematesModifier>(entity);
                    }
                    if (produceSpeedModifier.HasComponent(entity))
                    {
                        commandBuffer.RemoveComponent<ProduceSpeedModifier>(entity);
                    }
                    // Each UnitTrainingProcess element is disposed before the buffer is removed.
                    // Removing the buffer does not call the elements' Dispose.
                    if (unitTrainingProcess.HasComponent(entity))
                    {
                        var buffer = unitTrainingProcess[entity];
                        for (int i = 0; i < buffer.Length; i++)
                        {
                            buffer[i].Dispose();
                        }
                        commandBuffer.RemoveComponent<UnitTrainingProcess>(entity);
                    }
                }
            }).Run();

            // Playback applies all recorded removals in one pass. The command buffer and the
            // entity array are then disposed because they are TempJob allocations.
            commandBuffer.Playback(EntityManager);
            commandBuffer.Dispose();
            cleanupEntities.Dispose();
            
            // Each system that implements IReloadableSystem is torn down with ManualDestroy and
            // then rebuilt with ManualCreate, in that order. The system object itself stays in
            // World.Systems.
            foreach (var isystem in World.Systems)
            {
                if (isystem is IReloadableSystem reloadableSystem)
                {
                    reloadableSystem.ManualDestroy();
                    reloadableSystem.ManualCreate();
                }
            }
            
            // Each system in MissionEventsGroup is taken off the group's update list and then
            // destroyed, so the group is not left holding destroyed systems.
            var missionEventSystemGroup = World.GetExistingSystem<MissionEventsGroup>();
            var missionEventsSystems = missionEventSystemGroup.Systems;
            for (int i = 0; i < missionEventsSystems.Count; i++)
            {
                missionEventSystemGroup.RemoveSystemFromUpdateList(missionEventsSystems[i]);
                World.DestroySystem(missionEventsSystems[i]);
            }
            
            // The mission events group is then removed from GameplayInitializationSystemsGroup's
            // update list and destroyed itself.
            var groupToRemove = World.GetExistingSystem<GameplayInitializationSystemsGroup>();
            groupToRemove.RemoveSystemFromUpdateList(missionEventSystemGroup);
            World.DestroySystem(missionEventSystemGroup);
            
            // LoadData and RestartData were kept out of both queries, so their presence can still
            // be checked when choosing the scene index.
            var sceneDataEntity = EntityManager.CreateEntity(typeof(LoadSceneData));

            // Worked case: a LoadData singleton gives sceneIndex 2, and so does a RestartData
            // singleton when no LoadData exists. With neither present, sceneIndex is 1.
            if (HasSingleton<LoadData>())
            {
                EntityManager.SetComponentData(sceneDataEntity, new LoadSceneData() {sceneIndex = 2});
            }
            else if (HasSingleton<RestartData>())
            {
                EntityManager.SetComponentData(sceneDataEntity, new LoadSceneData() {sceneIndex = 2});
            }
            else
            {
                EntityManager.SetComponentData(sceneDataEntity, new LoadSceneData() {sceneIndex = 1});
            }

            // Companion objects are destroyed last, after all the entity and system teardown
            // above.
            ComponentObjectTracker.DestroyCompanions();
        }

        /// <summary>
        /// Releases the cutscene and video assets that the settings reference for the mission being
        /// left. Missions that are neither Campaign nor Tutorial return at once and release
        /// nothing.
        /// </summary>
        private void UnloadCutScenes(CurrentSettingsSingleton settings)
        {
            if(settings.missionConfiguration.type != MissionConfiguration.MissionType.Campaign &&  settings.missionConfiguration.type != MissionConfiguration.MissionType.Tutorial)
            {
                return;
            }

            // Tutorial missions release every tutorial clip and return early. The difficulty
            // cutscene config at the end is therefore released only for campaign missions.
            if(settings.missionConfiguration.type == MissionConfiguration.MissionType.Tutorial)
            {
                for (int i = 0; i < settings.globalSettings.data.uiSettings.tutorialClipsReference.Length; i++)
                {
                    settings.globalSettings.data.uiSettings.tutorialClipsReference[i].ReleaseAsset();
                }
                return;
            }
            var  settingsData = settings.globalSettings.data.innerMissionEventsSettings;
            // missionId selects which mission's asset fields to release. An id that matches no
            // case releases nothing in the switch, but still reaches the difficulty cutscene
            // release below.
            switch (settings.missionConfiguration.missionId)
            {
                case 0:
                    settingsData.mission0ChangeMissionBranchCutsceneStart.ReleaseSafe();
                    if(settingsData.mission0ChangeMissionBranchData.cutScenesDefinition != null)
                    {
                        settingsData.mission0ChangeMissionBranchData.cutScenesDefinition.ReleaseSafe();
                    }
                    break;
                
                case 1:
                    if(settingsData.mission1ChangeMissionBranchData.cutScenesDefinition != null)
                    {
                        settingsData.mission1ChangeMissionBranchData.cutScenesDefinition.ReleaseSafe();
                    }
                    break;
                
                // This case and the 2012536894 case release the same two customTutorialVideos
                // entries.
                case -726675576:
                    settingsData.customTutorialVideos[0].ReleaseAsset();
                    settingsData.customTutorialVideos[1].ReleaseAsset();
                    break;
                
                case -2001413388:
                    settingsData.mission3ChangeMissionBranchCutsceneStart.ReleaseSafe();
                    if(settingsData.mission3ChangeMissionBranchData.cutScenesDefinition != null)
                    {
                        settingsData.mission3ChangeMissionBranchData.cutScenesDefinition.ReleaseSafe();
                    }
                    break;
                
                case -1686517888:
                    settingsData.mission3aChangeMissionBranchCutsceneStart.ReleaseSafe();
                    if(settingsData.mission3aChangeMissionBranchData.cutScenesDefinition != null)
                    {
                        settingsData.mission3aChangeMissionBranchData.cutScenesDefinition.ReleaseSafe();
                    }
                    break;
                
                case -226492927:
                    settingsData.mission5ChangeMissionBranchCutsceneStart.ReleaseSafe();
                    if(settingsData.mission5ChangeMissionBranchData.cutScenesDefinition != null)
                    {
                        settingsData.mission5ChangeMissionBranchData.cutScenesDefinition.ReleaseSafe();
                    }
                    break;
                
                case -440476210:
                    settingsData.mission5bChangeMissionBranchCutsceneStart.ReleaseSafe();
                    if(settingsData.mission5bChangeMissionBranchData.cutScenesDefinition != null)
                    {
                        settingsData.mission5bChangeMissionBranchData.cutScenesDefinition.ReleaseSafe();
                    }
                    break;

                case -265554580:
                    settingsData.mission7xAltewrnativeCutscene.ReleaseSafe();
                    break;
                
                // This case and the 891890970 case each release one cutscene through ReleaseSafe
                // and one choice video clip through ReleaseAsset.
                case -18442317:
                    settingsData.mission10aRightCutscene.ReleaseSafe();
                    settingsData.Mission10aCustomСhoiceVideoClipReference.ReleaseAsset();
                    break;
                
                case 1328922842:
                    settingsData.mission5aChangeMissionBranchCutsceneStart.ReleaseSafe();
                    if(settingsData.mission5aChangeMissionBranchData.cutScenesDefinition != null)
                    {
                        settingsData.mission5aChangeMissionBranchData.cutScenesDefinition.ReleaseSafe();
                    }
                    break;
                
                case 891890970:
                    settingsData.mission10RightCutscene.ReleaseSafe();
                    settingsData.Mission10CustomСhoiceVideoClipReference.ReleaseAsset();
                    break;
                
                case 2012536894:
                    settingsData.customTutorialVideos[0].ReleaseAsset();
                    settingsData.customTutorialVideos[1].ReleaseAsset();
                    break;
            }

            // For every campaign mission, the difficulty configuration's cutscene config is
            // released after any mission-specific assets, when it is not null.
            var cutsceneDefinition = settings.missionDifficultyConfiguration.cutScenesConfig;
            if(cutsceneDefinition != null)
            {
                cutsceneDefinition.ReleaseSafe();
            }
        }
        
        /// <summary>
        /// Nothing is prepared when the system starts running. All the work happens in OnUpdate.
        /// </summary>
        protected override void OnStartRunning()
        {
        }
        
        /// <summary>
        /// Runs once the trigger singleton is gone and the system stops updating, after OnUpdate's
        /// pass. It disposes the queries that ManualQueryCache cached for this EntityManager and
        /// the data held by ResourceUtility.
        /// </summary>
        protected override void OnStopRunning()
        {
            ManualQueryCache.DisposeCachedQueries(EntityManager);
            ResourceUtility.Dispose();
        }
    }
}
