/*
 * Turns save and load requests, kept as singleton entities, into work that spans several updates,
 * all driven from OnUpdate. A save first gives every member of each LinkedEntityGroup a numeric
 * reference id. It then walks the world category by category, filling a SaveContainer that names
 * entities by those ids, and hands the container to DoAsyncSave. SaveFinishedHandler and
 * LoadFinishedHandler set the started, finished and successful flags. A later update reads those
 * flags to raise UI bridge commands and destroy the request. Quick commands only create requests
 * and leave the rest to these paths on following updates.
 */
using UnityEngine;
using Components.SingletonComponents;
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Components.RawComponents;
using Unity.Transforms;
using Unity.Mathematics;
using System.Threading;
using System.Text;
using Utility;
using Unity.Rendering;
using Components.Commands;
using ScriptableObjectDefinitions.Structs;
using ScriptableObjectDefinitions;
using Components;
using Unity.Collections.LowLevel.Unsafe;
using Utility.EnumsStorage;
using Components.RawComponents.UIComponents;
using Door407.Integrations.Runtime;

namespace Systems
{
    [UpdateInGroup(typeof(InitializationSystemGroup), OrderLast = true), UpdateAfter(typeof(EndInitializationEntityCommandBufferSystem))]
    public partial class SaveLoadSystem : SystemBase
    {
        public const string ProfileHeaderFileExtension = ".dat";

        /// <summary>
        /// Both finish handlers clear this field when they report completion.
        /// </summary>
        private Thread _processThread;

        /// <summary>
        /// Together with _saveFinished this forms the save state machine that ProcessSave reads.
        /// Started alone means a save is in flight and the update waits. Started and finished
        /// together mean the result is ready to report and the request is released. ProcessSave
        /// resets both in that release step.
        /// </summary>
        private bool _saveStarted;
        private bool _saveFinished;
        /// <summary>
        /// Holds true only when SaveFinishedHandler received no exception. ProcessSave reads it to
        /// decide on the "game saved" warning and clears it after a successful release.
        /// </summary>
        private bool _saveSuccessfull;

        private Action<Exception> _saveCallback;

        /// <summary>
        /// These mirror the save flags for loading. LoadFinishedHandler sets them, and the load and
        /// quick-command paths read them.
        /// </summary>
        private bool _loadStarted;
        private bool _loadFinished;
        private bool _loadSuccessfull;

        private Action<SaveContainer, Exception> _loadCallback;

        private StringBuilder _saveLoadStringBuilder;

        /// <summary>
        /// Holds whatever LoadFinishedHandler received, including null after a failed load.
        /// </summary>
        private SaveContainer _loadedData;

        private float _currentCounter;

        private List<int> _autoSavesIndices;

        [Attributes.ExcludeFromDocs]
        protected override void OnCreate()
        {
            _saveLoadStringBuilder = new StringBuilder();

            // The handlers are converted to delegates once here, so every save or load reuses the
            // same delegate instances instead of converting the method group again.
            _saveCallback = SaveFinishedHandler;
            _loadCallback = LoadFinishedHandler;
            _currentCounter = 0;
        }

        [Attributes.ExcludeFromDocs]
        protected override void OnUpdate()
        {
            // ProcessSave runs before ProcessQuickCommands. A SaveRequest created by a quick
            // command is therefore first seen by ProcessSave on the next update, not in the same
            // one.
            ProcessSave();
            ProcessLoad();
            PreventSaveOnWinLose();
            ProcessAutoSave();
            ProcessQuickCommands();
        }

        private void ProcessQuickCommands()
        {
            // A quick command is ignored while a save or load is running or while a request entity
            // already exists. Creating a second SaveRequest here would leave two entities of that
            // type, and the GetSingleton calls in ProcessSave need exactly one.
            if (!HasSingleton<FastSaveLoadCommand>() || _saveStarted || _loadStarted || HasSingleton<LoadRequest>() || HasSingleton<SaveRequest>())
                return;

            var e = GetSingletonEntity<FastSaveLoadCommand>();

            var quickSaveLoadCommand = GetComponent<CommandParameterData>(e);
            // The command carries its choice as a plain parameter that is cast to
            // GameSaveLoadType.
            var action = (GameSaveLoadType)quickSaveLoadCommand.parameter;

            Entity newSaveRequest;
            Entity newLoadRequest;

            // There is no default branch, so any other parameter value creates no request. This
            // method does not remove the command entity.
            switch (action)
            {
                case GameSaveLoadType.Save:
                    newSaveRequest = EntityManager.CreateEntity(typeof(SaveRequest));
                    // Quick save and quick load use the same "QuickSave" name, so a quick load
                    // asks for the name a quick save writes under.
                    EntityManager.SetComponentData(newSaveRequest, new SaveRequest { SaveName = new FixedString128Bytes("QuickSave") });
                    break;
                case GameSaveLoadType.Load:
                    newLoadRequest = EntityManager.CreateEntity(typeof(LoadRequest));
                    // FromMenu is false because this load is requested during play.
                    EntityManager.SetComponentData(newLoadRequest, new LoadRequest { NameToLoad = new FixedString128Bytes("QuickSave"), FromMenu = false });
                    break;
            }
        }

        private void SaveFinishedHandler(Exception e)
        {
            // Success is assumed first and overwritten only when an exception is passed in. A null
            // exception therefore means a successful write.
            _saveSuccessfull = true;

            if (e != null)
            {
                Debug.LogError("(Game Saving) Something went wrong! Game not saved! " + e.Message + " \n\r " + e.StackTrace);
                _saveSuccessfull = false;
            }

            // _saveFinished is set last, after the success flag and the thread field. By the time
            // ProcessSave sees the save as finished, both of those already hold their final
            // values.
            _processThread = null;
            _saveFinished = true;
        }

        private void LoadFinishedHandler(SaveContainer loadedData, Exception e)
        {
            // Two separate checks can each mark the load as failed. An exception fails it, and so
            // does null data even when no exception came with it. Both cases are logged.
            _loadSuccessfull = true;

            if (e != null)
            {
                Debug.LogError("(Game Loading) Something went wrong! Game not loaded! " + e.Message + " \n\r " + e.StackTrace);
                _loadSuccessfull = false;
            }

            if (loadedData == null)
            {
                Debug.LogError("(Game Loading) Something went wrong! Can't load file, load data null!");
                _loadSuccessfull = false;
            }

            // The data is stored even when it is null, so readers must check _loadSuccessfull
            // before using it.
            _loadedData = loadedData;
            _processThread = null;
            _loadFinished = true;
        }

        private void ProcessSave()
        {
            // Without a request nothing happens here. Any started or finished flags stay as they
            // are until a request exists.
            if (!HasSingleton<SaveRequest>())
                return;

            // This is the release step for a save that has completed, whether it succeeded or
            // failed. The flags are reset first so the next request can start.
            if (_saveStarted && _saveFinished)
            {
                _saveStarted = false;
                _saveFinished = false;

                // The "game saved" warning is only raised for manual saves that were written; the
                // save-ended bridge command below is raised for every finished save, successful or not.
                if (!GetSingleton<SaveRequest>().IsAutoSave && _saveSuccessfull)
                {
                    EntityManager.SetComponentData(EntityManager.CreateEntity(typeof(UIBridgeCommandPredefinedWarning)), new UIBridgeCommandPredefinedWarning()
                    {
                        messageType = PredefinedWarningMessageType.GameSaved,
                    });
                }

                // SaveName is read from the request before the request entity is destroyed below.
                // After the destroy, GetSingleton<SaveRequest> would find no entity to read.
                EntityManager.SetComponentData(EntityManager.CreateEntity(typeof(UIBridgeCommandSaveEnded)), new UIBridgeCommandSaveEnded()
                {
                    saveName = GetSingleton<SaveRequest>().SaveName
                });
                // Destroying the request ends this save cycle. Any later SaveRequest, quick or
                // not, starts the else branch again.
                EntityManager.DestroyEntity(GetSingletonEntity<SaveRequest>());

                if (_saveSuccessfull)
                {
                    _saveSuccessfull = false;
                    return;
                }
            }
            else if (!_saveStarted && !HasSingleton<WinLoseSingleton>())
            {
                _saveStarted = true;
                _saveFinished = false;

                // Reference ids begin at 1 and are handed out consecutively by BuildMapping. For
                // example, two groups of 3 and 2 entities get ids 1 to 3 and 4 to 5.
                var refId = 1;
                // The map starts with a capacity of one and grows as BuildMapping adds entries.
                // Temp allocation ties its lifetime to this update, and it is disposed on both the
                // success and the failure path.
                var mapping = new NativeParallelHashMap<Entity, EntityMappingRef>(1, Allocator.Temp);

                var currentSettings = GetSingleton<CurrentSettingsSingleton>();
                var defaultSettings = GetSingleton<DefaultSettingsSingleton>();

                SaveContainer saveContainer = new SaveContainer();

                try
                {
                    // BuildMapping must run first. The collectors translate entities into
                    // reference ids by looking them up in the finished map.
                    BuildMapping(mapping, ref refId);
                    CollectSaveData(mapping, ref saveContainer, ref defaultSettings, ref currentSettings);
                }
                catch (Exception e)
                {
                    // A collection that throws ends as a failed write does: the next update
                    // releases the request, so later saves and quick commands are not blocked.
                    mapping.Dispose();
                    SaveFinishedHandler(e);
                    return;
                }

                // The map is only needed during collection, so it is released before the container
                // is passed on.
                mapping.Dispose();

                // From here the save stays started until SaveFinishedHandler sets _saveFinished.
                // Until then, each update skips both branches of this method.
                DoAsyncSave(saveContainer, GetSingleton<DefaultSettingsSingleton>());
            }
        }

        /// <summary>
        /// Walks every entity that has a LinkedEntityGroup buffer and gives each group member the
        /// next reference id. The group's first element, its root, also gets a list of its members'
        /// ids. Example: with refId at 1 and a group [A, B, C], A gets 1, B gets 2 and C gets 3,
        /// A's linkedReferences becomes [2, 3], and refId leaves the method as 4.
        /// </summary>
        private void BuildMapping(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref int refId)
        {
            // A ref parameter cannot be captured by a lambda, so the counter is copied to a local
            // and written back after Run.
            var refId_local = refId;

            Entities
                .ForEach((ref DynamicBuffer<LinkedEntityGroup> entityGroup) =>
                {
                    for (int i = 0; i < entityGroup.Length; i++)
                    {
                        // TryAdd keeps the first entry when an entity is already mapped from an
                        // earlier group. The counter still advances for that slot, so ids can skip
                        // values.
                        mapping.TryAdd(entityGroup[i].Value, new EntityMappingRef()
                        {
                            referenceId = refId_local,
                            linkedReferences = new NativeList<int>(Allocator.TempJob)
                        });

                        // The root is skipped so it never lists its own id. Element 0 was added on
                        // the first pass of this loop, so the indexer lookup of the root finds it.
                        if (entityGroup[i].Value != entityGroup[0].Value)
                        {
                            NativeList<int> nativeList = mapping[entityGroup[0].Value].linkedReferences;
                            nativeList.Add(ref refId_local);
                        }

                        refId_local++;
                    }
                })
                .WithoutBurst()
                .Run();

            // Run executes the lambda immediately on the main thread, so the local counter is
            // final when it is copied back.
            refId = refId_local;
        }

        /// <summary>
        /// Fills saveContainer one category at a time, using mapping to turn entities into
        /// reference ids. SaveUnits and SaveArmyTrainers both append to one shared ghost citizen
        /// list, which is stored only after every category has been collected. Any exception thrown
        /// here reaches the catch in ProcessSave and is reported as a failed save.
        /// </summary>
        private void CollectSaveData(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer, ref DefaultSettingsSingleton defaultSettings, ref CurrentSettingsSingleton currentSettings)
        {
            // This list is shared. SaveUnits appends first and SaveArmyTrainers appends
            // afterwards, so the saved array holds both sets in that order.
            var nativeGhostCitizenReferences = new NativeList<GhostCitizenReferenceSaveData>(Allocator.Temp);

            SaveSimpleAnimals(ref saveContainer);
            SaveEnemyCitizens(mapping, ref saveContainer);
            SaveCaravans(mapping, ref saveContainer);
            SaveBoidAnimals(ref saveContainer);
            SaveTrees(mapping, ref saveContainer);
            SaveBerryBushes(mapping, ref saveContainer);
            SaveBuildings(mapping, ref saveContainer);
            SaveWallMergeGroups(mapping, ref saveContainer);
            SaveFarmFields(mapping, ref saveContainer);
            SaveWaveData(mapping, ref saveContainer);
            SaveUnits(mapping, nativeGhostCitizenReferences, ref saveContainer);
            SaveCitizens(mapping, ref saveContainer);
            SaveCorpses(mapping, ref saveContainer);
            SaveResourceSources(mapping, ref saveContainer);
            SaveArmyTrainers(mapping, nativeGhostCitizenReferences, ref saveContainer);
            SaveNavigation(mapping, ref saveContainer);
            SavePickableResources(ref saveContainer);
            SaveWayTrackData(mapping, ref saveContainer);
            SaveDiseases(ref saveContainer, ref currentSettings);
            SaveBuildingQueue(mapping, ref saveContainer);
            SaveEventTriggersData(ref saveContainer);
            SaveMarket(ref saveContainer);
            SaveEnemySpawnersNotOnBuildings(ref saveContainer);
            SaveEnemyInterestPointsNotOnBuildings(mapping, ref saveContainer);
            SaveWorkersPriority(ref saveContainer);
            SaveDecorations(mapping, ref saveContainer);
            SaveTwitchPoll(ref saveContainer);
            SaveAchievements(ref saveContainer);
            // This step runs last and receives both settings singletons by reference.
            SaveRestOfData(mapping, ref saveContainer, ref defaultSettings, ref currentSettings);

            // The shared list is converted only after both of its writers have run, and then it is
            // released.
            saveContainer.ghostCitizenReferences = nativeGhostCitizenReferences.ToArray();
            nativeGhostCitizenReferences.Dispose();
        }

        #region Saving Methods

        /// <summary>
        /// Saves decorations that are not enemy spawners, each with its object id and mapped
        /// reference id. Every such entity is expected to have been mapped by BuildMapping through
        /// some LinkedEntityGroup.
        /// </summary>
        private void SaveDecorations(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var decorationsSaveData = new NativeList<DecorationsSaveData>(Allocator.Temp);

            Entities
                .WithName("Save_decorations")
                .WithAll<Decoration, Translation, Orientation>()
                .WithNone<EnemySpawner>()
                .ForEach((Entity entity, in Translation translation, in Orientation orientation, in ObjectId objectId) =>
                {
                    decorationsSaveData.Add(new DecorationsSaveData()
                    {
                        objectId = objectId.value,
                        referenceId = mapping[entity].referenceId,
                        position = translation.Value.xz,
                        orientation = (byte)orientation.value
                    });
                })
                .WithoutBurst()
                .Run();

            saveContainer.decorationsSaveData = decorationsSaveData.ToArray();
            decorationsSaveData.Dispose();
        }

        /// <summary>
        /// Like the other wrappers below, fills a Temp native list, copies it into a managed array
        /// on the container and disposes the list. The container keeps only the managed copy.
        /// </summary>
        private void SaveSimpleAnimals(ref SaveContainer saveContainer)
        {
            var simpleAnimalsSaveData = new NativeList<SimpleAnimalsSaveData>(Allocator.Temp);

            Save_simple_animals_Execute(ref simpleAnimalsSaveData);

            saveContainer.simpleAnimalsSaveData = simpleAnimalsSaveData.ToArray();
            simpleAnimalsSaveData.Dispose();
        }

        private void SaveEnemyCitizens(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var enemyCitizensSaveData = new NativeList<EnemyCitizensSaveData>(Allocator.Temp);

            Save_enemy_citizens_Execute(ref mapping, ref enemyCitizensSaveData);

            saveContainer.enemyCitizensSaveData = enemyCitizensSaveData.ToArray();
            enemyCitizensSaveData.Dispose();
        }

        private void SaveCaravans(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var caravansSaveData = new NativeList<CaravansSaveData>(Allocator.Temp);

            Save_caravans_Execute(ref mapping, ref caravansSaveData);

            saveContainer.caravansSaveDataSaveData = caravansSaveData.ToArray();
            caravansSaveData.Dispose();
        }

        private void SaveBoidAnimals(ref SaveContainer saveContainer)
        {
            var boidAnimalsSaveData = new NativeList<BoidAnimalsSaveData>(Allocator.Temp);

            Save_boid_animals_Execute(ref boidAnimalsSaveData);

            saveContainer.boidAnimalsSaveData = boidAnimalsSaveData.ToArray();
            boidAnimalsSaveData.Dispose();
        }

        private void SaveTrees(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var treesSaveData = new NativeList<TreeSaveData>(Allocator.Temp);

            Save_trees_Execute(ref mapping, ref treesSaveData);

            saveContainer.treeSaveData = treesSaveData.ToArray();
            treesSaveData.Dispose();
        }

        private void SaveBerryBushes(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var berryBushSaveData = new NativeList<BerryBushSaveData>(Allocator.Temp);

            Save_berry_bushes_Execute(ref mapping, ref berryBushSaveData);

            saveContainer.berryBushSaveData = berryBushSaveData.ToArray();
            berryBushSaveData.Dispose();

        }

        private void SaveBuildings(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            // Worker places are fetched with read-only set to false, unlike the read-only lookups
            // given to the other jobs.
            var buildingSaveData = new NativeList<BuildingSaveData>(Allocator.Temp);

            // Handed to the buildings job, which reads each building's worker places.
            var workerPlacesLookup = GetBufferFromEntity<WorkerPlace>(false);
            var towerMetadata = TowerPlacesUtility.MetadataRO.Initialize(this);

            Save_buildings_Execute(ref mapping, ref buildingSaveData, ref workerPlacesLookup, ref towerMetadata);

            saveContainer.buildings = buildingSaveData.ToArray();
            buildingSaveData.Dispose();
        }

        private void SaveWallMergeGroups(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var wallMergeGroupSaveData = new NativeList<WallMergeSaveData>(Allocator.Temp);

            Save_wall_merge_Execute(ref mapping, ref wallMergeGroupSaveData);

            saveContainer.wallMergeSaveData = wallMergeGroupSaveData.ToArray();
            wallMergeGroupSaveData.Dispose();
        }

        private void SaveFarmFields(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var fieldSaveData = new NativeList<FarmSaveData>(Allocator.Temp);

            Save_farm_fields_Execute(ref mapping, ref fieldSaveData);

            saveContainer.farms = fieldSaveData.ToArray();
            fieldSaveData.Dispose();
        }

        private void SaveWaveData(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var waveHolderSaveData = new NativeList<WaveHolderSaveData>(Allocator.Temp);

            Save_wave_data_Execute(ref mapping, ref waveHolderSaveData);

            saveContainer.waveHolderSaveData = waveHolderSaveData.ToArray();
            waveHolderSaveData.Dispose();
        }

        /// <summary>
        /// Units are read by a job that runs synchronously on this query. The job also appends
        /// ghost citizen references to the list shared with SaveArmyTrainers.
        /// </summary>
        private void SaveUnits(NativeParallelHashMap<Entity, EntityMappingRef> mapping, NativeList<GhostCitizenReferenceSaveData> ghostCitizenReferenceSaveData, ref SaveContainer saveContainer)
        {
            var unitSaveData = new NativeList<UnitSaveData>(Allocator.Temp);
            // A read-only lookup of each entity's GhostCitizenReference buffer, passed to the job.
            var ghostCitizenReferences = GetBufferFromEntity<GhostCitizenReference>(true);

            // Twitch readiness is read once on the main thread and passed into the job as a plain
            // value.
            var twitchAPIIntegrationReady = TwitchAPI.IntegrationReady;

            // Every component lookup below is opened read-only. Run executes the job at once on
            // the main thread, so unitSaveData is complete when it is copied at the end of this
            // method.
            new Save_units_Job
            {
                __eTypeHandle = GetEntityTypeHandle(),
                __translationTypeHandle = GetComponentTypeHandle<Translation>(true),
                __rotationTypeHandle = GetComponentTypeHandle<Rotation>(true),
                mapping = mapping,
                ghostCitizenReferenceSaveData = ghostCitizenReferenceSaveData,
                ghostsReferenceBuffer = ghostCitizenReferences,
                unitSaveData = unitSaveData,
                integrationReady = twitchAPIIntegrationReady,
                __Components_MmAnimationPropertyType_FromEntity = GetComponentDataFromEntity<Components.MmAnimationPropertyType>(true),
                __Components_MmAnimationPropertyLoop_FromEntity = GetComponentDataFromEntity<Components.MmAnimationPropertyLoop>(true),
                __Components_MmAnimationPropertyTime_FromEntity = GetComponentDataFromEntity<Components.MmAnimationPropertyTime>(true),
                __Components_RawComponents_Exploded_FromEntity = GetComponentDataFromEntity<Components.RawComponents.Exploded>(true),
                __Components_RawComponents_ExplodedInFly_FromEntity = GetComponentDataFromEntity<Components.RawComponents.ExplodedInFly>(true),
                __Components_RawComponents_ObjectId_FromEntity = GetComponentDataFromEntity<Components.RawComponents.ObjectId>(true),
                __Components_Enemy_FromEntity = GetComponentDataFromEntity<Components.Enemy>(true),
                __Components_RawComponents_WaveUnitDisabled_FromEntity = GetComponentDataFromEntity<Components.RawComponents.WaveUnitDisabled>(true),
                __Components_EnemyLoiteringData_FromEntity = GetComponentDataFromEntity<Components.EnemyLoiteringData>(true),
                __Components_Health_FromEntity = GetComponentDataFromEntity<Components.Health>(true),
                __Components_HealthBase_FromEntity = GetComponentDataFromEntity<Components.HealthBase>(true),
                __Components_PinataComponent_FromEntity = GetComponentDataFromEntity<Components.PinataComponent>(true),
                __Components_RawComponents_EnemyPatrolData_FromEntity = GetComponentDataFromEntity<Components.RawComponents.EnemyPatrolData>(true),
                __Components_WaveHolderReference_FromEntity = GetComponentDataFromEntity<Components.WaveHolderReference>(true),
                __Components_WithFinalWave_FromEntity = GetComponentDataFromEntity<Components.WithFinalWave>(true),
                __Components_RawComponents_Summoned_FromEntity = GetComponentDataFromEntity<Components.RawComponents.Summoned>(true),
                __Components_InnerMissionEventObject_FromEntity = GetComponentDataFromEntity<Components.InnerMissionEventObject>(true),
                __Components_InnerMissionEventObjectAdditional_FromEntity = GetComponentDataFromEntity<Components.InnerMissionEventObjectAdditional>(true),
                __Components_SystemStateComponents_ParentBuildingState_FromEntity = GetComponentDataFromEntity<Components.SystemStateComponents.ParentBuildingState>(true),
                __Components_RawComponents_UnitOnTower_FromEntity = GetComponentDataFromEntity<Components.RawComponents.UnitOnTower>(true),
                __Components_PlaceTowerReference_FromEntity = GetComponentDataFromEntity<Components.PlaceTowerReference>(true),
                __Components_RawComponents_HideUnitInFog_FromEntity = GetComponentDataFromEntity<Components.RawComponents.HideUnitInFog>(true),
                __Components_RawComponents_Hungry_FromEntity = GetComponentDataFromEntity<Components.RawComponents.Hungry>(true),
                __Components_Cold_FromEntity = GetComponentDataFromEntity<Components.Cold>(true),
                __Components_RawComponents_Homeless_FromEntity = GetComponentDataFromEntity<Components.RawComponents.Homeless>(true),
                __Components_RawComponents_SquadMarker_FromEntity = GetComponentDataFromEntity<Components.RawComponents.SquadMarker>(true),
                __Components_UnitSearchFilterState_FromEntity = GetComponentDataFromEntity<Components.UnitSearchFilterState>(true),
                __Components_RawComponents_InForceMove_FromEntity = GetComponentDataFromEntity<Components.RawComponents.InForceMove>(true),
                __Components_RawComponents_InFight_FromEntity = GetComponentDataFromEntity<Components.RawComponents.InFight>(true),
                __Components_RawComponents_InCast_FromEntity = GetComponentDataFromEntity<Components.RawComponents.InCast>(true),
                __Components_RawComponents_InHold_FromEntity = GetComponentDataFromEntity<Components.RawComponents.InHold>(true),
                __Components_Skills_SkillsData_FromEntity = GetComponentDataFromEntity<Components.Skills.SkillsData>(true),
                __Components_RawComponents_FightComponents_InPatrol_FromEntity = GetComponentDataFromEntity<Components.RawComponents.FightComponents.InPatrol>(true),
                __Components_RawComponents_CastSkillsComponents_InForceCast_FromEntity = GetComponentDataFromEntity<Components.RawComponents.CastSkillsComponents.InForceCast>(true),
                __Components_RawComponents_CastSkillsComponents_CastTarget_FromEntity = GetComponentDataFromEntity<Components.RawComponents.CastSkillsComponents.CastTarget>(true),
                __Components_RawComponents_InForceAttack_FromEntity = GetComponentDataFromEntity<Components.RawComponents.InForceAttack>(true),
                __Components_RawComponents_FightTarget_FromEntity = GetComponentDataFromEntity<Components.RawComponents.FightTarget>(true),
                __Components_RawComponents_InAttackInMove_FromEntity = GetComponentDataFromEntity<Components.RawComponents.InAttackInMove>(true),
                __Components_RawComponents_InAttackPoint_FromEntity = GetComponentDataFromEntity<Components.RawComponents.InAttackPoint>(true),
                __Components_RawComponents_InDefend_FromEntity = GetComponentDataFromEntity<Components.RawComponents.InDefend>(true),
                __Components_AttackCooldown_FromEntity = GetComponentDataFromEntity<Components.AttackCooldown>(true),
                __Components_Skills_HealSkillData_FromEntity = GetComponentDataFromEntity<Components.Skills.HealSkillData>(true),
                __Components_Skills_MassHealSkillData_FromEntity = GetComponentDataFromEntity<Components.Skills.MassHealSkillData>(true),
                __Components_Skills_BerserkSkillData_FromEntity = GetComponentDataFromEntity<Components.Skills.BerserkSkillData>(true),
                __Components_Skills_SpeedsSkillData_FromEntity = GetComponentDataFromEntity<Components.Skills.SpeedsSkillData>(true),
                __Components_Skills_HorseDoseSkillData_FromEntity = GetComponentDataFromEntity<Components.Skills.HorseDoseSkillData>(true),
                __Components_Skills_BranderExplodeSkillData_FromEntity = GetComponentDataFromEntity<Components.Skills.BranderExplodeSkillData>(true),
                __Components_Skills_LastStandSkillData_FromEntity = GetComponentDataFromEntity<Components.Skills.LastStandSkillData>(true),
                __Components_Skills_RageSkillData_FromEntity = GetComponentDataFromEntity<Components.Skills.RageSkillData>(true),
                __Components_Skills_EnemyResurrectionSkillData_FromEntity = GetComponentDataFromEntity<Components.Skills.EnemyResurrectionSkillData>(true),
                __Components_Skills_PlayerResurrectionSkillData_FromEntity = GetComponentDataFromEntity<Components.Skills.PlayerResurrectionSkillData>(true),
                __Components_Skills_PlayerResurrector_FromEntity = GetComponentDataFromEntity<Components.Skills.PlayerResurrector>(true),
                __Components_Skills_SummonSkillData_FromEntity = GetComponentDataFromEntity<Components.Skills.SummonSkillData>(true),
                __Components_Skills_MeteorCastSkillData_FromEntity = GetComponentDataFromEntity<Components.Skills.MeteorCastSkillData>(true),
                __Components_Skills_CocoonSkillData_FromEntity = GetComponentDataFromEntity<Components.Skills.CocoonSkillData>(true),
                __Components_Skills_ExplosiveArrowsSkillData_FromEntity = GetComponentDataFromEntity<Components.Skills.ExplosiveArrowsSkillData>(true),
                __Components_RawComponents_Zombie_FromEntity = GetComponentDataFromEntity<Components.RawComponents.Zombie>(true),
                __Components_RawComponents_Detected_FromEntity = GetComponentDataFromEntity<Components.RawComponents.Detected>(true),
                __Components_UndeadLoitering_FromEntity = GetComponentDataFromEntity<Components.UndeadLoitering>(true),
                __Components_UndeadCitizen_FromEntity = GetComponentDataFromEntity<Components.UndeadCitizen>(true),
                __Components_ToInside_FromEntity = GetComponentDataFromEntity<Components.ToInside>(true),
                __Components_MagicRegeneration_FromEntity = GetComponentDataFromEntity<Components.MagicRegeneration>(true),
                __Components_RawComponents_TwitchUserNameComponent_FromEntity = GetComponentDataFromEntity<Components.RawComponents.TwitchUserNameComponent>(true),
                __Components_RawComponents_TwitchMainCrabTag_FromEntity = GetComponentDataFromEntity<Components.RawComponents.TwitchMainCrabTag>(true),
            }.Run(Save_units_Query);

            saveContainer.units = unitSaveData.ToArray();
            unitSaveData.Dispose();
        }

        /// <summary>
        /// Collects citizens with the same synchronous job pattern. It covers their worker,
        /// housing, disease and loitering state through read-only lookups.
        /// </summary>
        private void SaveCitizens(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var citizensSaveData = new NativeList<CitizenSaveData>(Allocator.Temp);

            new Save_citizens_Job
            {
                mapping = mapping,
                citizenSaveData = citizensSaveData,
                __eTypeHandle = GetEntityTypeHandle(),
                __citizenTypeHandle = GetComponentTypeHandle<Citizen>(true),
                __translationTypeHandle = GetComponentTypeHandle<Translation>(true),
                __rotationTypeHandle = GetComponentTypeHandle<Rotation>(true),
                __Components_Health_FromEntity = GetComponentDataFromEntity<Health>(true),
                __Components_MmAnimationPropertyType_FromEntity = GetComponentDataFromEntity<MmAnimationPropertyType>(true),
                __Components_MmAnimationPropertyLoop_FromEntity = GetComponentDataFromEntity<MmAnimationPropertyLoop>(true),
                __Components_MmAnimationPropertyTime_FromEntity = GetComponentDataFromEntity<MmAnimationPropertyTime>(true),
                __Components_RawComponents_Exploded_FromEntity = GetComponentDataFromEntity<Components.RawComponents.Exploded>(true),
                __Components_RawComponents_ExplodedInFly_FromEntity = GetComponentDataFromEntity<Components.RawComponents.ExplodedInFly>(true),
                __Components_RawComponents_ObjectId_FromEntity = GetComponentDataFromEntity<Components.RawComponents.ObjectId>(true),
                __Components_RawComponents_InTraining_FromEntity = GetComponentDataFromEntity<Components.RawComponents.InTraining>(true),
                __Components_RawComponents_GhostCitizen_FromEntity = GetComponentDataFromEntity<Components.RawComponents.GhostCitizen>(true),
                __Components_RawComponents_Disease_FromEntity = GetComponentDataFromEntity<Components.RawComponents.Disease>(true),
                __Components_SystemStateComponents_ParentBuildingState_FromEntity = GetComponentDataFromEntity<Components.SystemStateComponents.ParentBuildingState>(true),
                __Components_IsInside_FromEntity = GetComponentDataFromEntity<IsInside>(true),
                __Components_ToInside_FromEntity = GetComponentDataFromEntity<ToInside>(true),
                __Components_Worker_FromEntity = GetComponentDataFromEntity<Worker>(true),
                __Components_WorkerProcess_FromEntity = GetComponentDataFromEntity<WorkerProcess>(true),
                __Components_WorkerCatchResource_FromEntity = GetComponentDataFromEntity<WorkerCatchResource>(true),
                __Components_WorkerTarget_FromEntity = GetComponentDataFromEntity<WorkerTarget>(true),
                __Components_WorkerDistributionDelay_FromEntity = GetComponentDataFromEntity<WorkerDistributionDelay>(true),
                __Components_CitizenLoiteringData_FromEntity = GetComponentDataFromEntity<CitizenLoiteringData>(true),
                __Components_RawComponents_Hungry_FromEntity = GetComponentDataFromEntity<Components.RawComponents.Hungry>(true),
                __Components_Cold_FromEntity = GetComponentDataFromEntity<Components.Cold>(true),
                __Components_RawComponents_Homeless_FromEntity = GetComponentDataFromEntity<Components.RawComponents.Homeless>(true),
            }.Run(Save_citizens_Query);

            saveContainer.citizens = citizensSaveData.ToArray();
            citizensSaveData.Dispose();
        }

        /// <summary>
        /// Each corpse is saved with its Dead data, its transform, its object id and its mapped
        /// reference id.
        /// </summary>
        private void SaveCorpses(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var corpseSaveData = new NativeList<CorpseSaveData>(Allocator.Temp);

            new Save_corpses_Job
            {
                mapping = mapping,
                corpsesSaveData = corpseSaveData,
                __eTypeHandle = GetEntityTypeHandle(),
                __translationTypeHandle = GetComponentTypeHandle<Translation>(true),
                __rotationTypeHandle = GetComponentTypeHandle<Rotation>(true),
                __deadDataTypeHandle = GetComponentTypeHandle<Dead>(true),
                __Components_RawComponents_ObjectId_FromEntity = GetComponentDataFromEntity<ObjectId>(true),
            }.Run(Save_corpses_Query);

            saveContainer.corpsesSaveData = corpseSaveData.ToArray();
            corpseSaveData.Dispose();
        }

        /// <summary>
        /// Resource sources are saved with both their current ResourceSource data and their
        /// ResourceSourceBase data.
        /// </summary>
        private void SaveResourceSources(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var resourceSourcesSaveData = new NativeList<ResourceSourcesSaveData>(Allocator.Temp);

            new Save_resource_sources_Job
            {
                mapping = mapping,
                resourcesSourcesSaveData = resourceSourcesSaveData,
                __eTypeHandle = GetEntityTypeHandle(),
                __resourceSourceTypeHandle = GetComponentTypeHandle<ResourceSource>(true),
                __resourceSourceBaseTypeHandle = GetComponentTypeHandle<ResourceSourceBase>(true),
                __translationTypeHandle = GetComponentTypeHandle<Translation>(true),
                __rotationTypeHandle = GetComponentTypeHandle<Rotation>(true),
                __Components_RawComponents_ObjectId_FromEntity = GetComponentDataFromEntity<ObjectId>(true),
            }.Run(Save_resource_sources_Query);

            saveContainer.resourcesSourcesSaveData = resourceSourcesSaveData.ToArray();
            resourceSourcesSaveData.Dispose();
        }

        /// <summary>
        /// Reads each trainer's UnitTrainingProcess buffer. Ghost citizen references are appended
        /// after those added by SaveUnits.
        /// </summary>
        private void SaveArmyTrainers(NativeParallelHashMap<Entity, EntityMappingRef> mapping, NativeList<GhostCitizenReferenceSaveData> ghostCitizenReferenceSaveData, ref SaveContainer saveContainer)
        {
            var armyTrainingSaveData = new NativeList<ArmyTrainingSaveData>(Allocator.Temp);

            new Save_army_training_Job
            {
                mapping = mapping,
                ghostCitizenReferenceSaveData = ghostCitizenReferenceSaveData,
                armyTrainingSaveData = armyTrainingSaveData,
                __eTypeHandle = GetEntityTypeHandle(),
                __trainingProcessBufferTypeHandle = GetBufferTypeHandle<UnitTrainingProcess>(true),
            }.Run(Save_army_training_Query);

            saveContainer.armyTrainingSaveData = armyTrainingSaveData.ToArray();
            armyTrainingSaveData.Dispose();
        }

        /// <summary>
        /// Navigation agents are saved with mapped references so the agents can be matched to their
        /// entities later.
        /// </summary>
        private void SaveNavigation(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var navigationAgentSaveData = new NativeList<NavigationAgentSaveData>(Allocator.Temp);

            new Save_navigation_Job { mapping = mapping, navigationAgentSaveData = navigationAgentSaveData }.Run(Save_navigation_Query);

            saveContainer.navigations = navigationAgentSaveData.ToArray();
            navigationAgentSaveData.Dispose();
        }



        /// <summary>
        /// Pickable resources and pending pickable drop requests are collected by two separate jobs
        /// into two separate container arrays.
        /// </summary>
        private void SavePickableResources(ref SaveContainer saveContainer)
        {
            var pickableResourcesSaveData = new NativeList<PickableResourcesSaveData>(Allocator.Temp);

            // Optional PickableResourceCustomValue data is reached through a read-only lookup, not
            // through the query.
            new Save_pickable_resources_Job { pickableResourcesSaveData = pickableResourcesSaveData, customValues = GetComponentDataFromEntity<PickableResourceCustomValue>(true) }.Run(Save_pickable_resources_Query);

            saveContainer.pickableResourcesSaveData = pickableResourcesSaveData.ToArray();
            pickableResourcesSaveData.Dispose();

            var pickableDropRequestSaveData = new NativeList<PickableDropRequestSaveData>(Allocator.Temp);

            new Save_pickable_drop_requests_Job { pickableDropRequestSaveData = pickableDropRequestSaveData }.Run(Save_pickable_drop_requests_Query);

            saveContainer.pickableDropRequestSaveData = pickableDropRequestSaveData.ToArray();
            pickableDropRequestSaveData.Dispose();
        }

        /// <summary>
        /// This job writes into a managed List rather than a native list, so there is no native
        /// memory to release afterwards.
        /// </summary>
        private void SaveWayTrackData(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            var unitQueueCommandsStorage = new List<UnitQueueCommandSave>();

            new Save_units_queue_commands_Job { mapping = mapping, unitQueueCommands = unitQueueCommandsStorage }.Run(Save_units_queue_commands_Query);

            saveContainer.unitQueueCommands = unitQueueCommandsStorage.ToArray();
        }

        /// <summary>
        /// Disease data is collected against the disease configs of the current mission difficulty.
        /// The job has no entity query and runs once on the main thread.
        /// </summary>
        private void SaveDiseases(ref SaveContainer saveContainer, ref CurrentSettingsSingleton currentSettings)
        {
            var nativeDiseases = new NativeList<DiseaseSaveData>(Allocator.Temp);
            var diseasesConfigs = currentSettings.missionDifficultyConfiguration.diseasesConfig.diseasesNative;

            var job = new SaveLoadSystem_LambdaJob_23_Job { diseasesList = nativeDiseases, diseases = diseasesConfigs };
            job.Run();

            saveContainer.diseases = nativeDiseases.ToArray();
            nativeDiseases.Dispose();
        }

        /// <summary>
        /// Saves the construction queue as reference ids in queue order. Queued entities missing
        /// from the mapping are dropped. For example, a queue [X, Y, Z] with Y unmapped is saved as
        /// [id of X, id of Z].
        /// </summary>
        private void SaveBuildingQueue(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            // The list uses TempJob but is disposed before the method returns.
            var containerConstructionQueueBufferSaves = new NativeList<int>(Allocator.TempJob);

            var constructionQueueBuffer = GetBuffer<ConstructionQueueBuffer>(GetSingletonEntity<ConstructionQueueBuffer>());

            for (int i = 0; i < constructionQueueBuffer.Length; i++)
            {
                if (mapping.ContainsKey(constructionQueueBuffer[i]))
                {
                    var constructionQueueBufferSave = mapping[constructionQueueBuffer[i]];

                    containerConstructionQueueBufferSaves.Add(ref constructionQueueBufferSave.referenceId);
                }
            }

            saveContainer.buildingQueue = containerConstructionQueueBufferSaves.ToArray();
            containerConstructionQueueBufferSaves.Dispose();
        }

        private void SaveEventTriggersData(ref SaveContainer saveContainer)
        {
            // GetSingletonEntity below requires exactly one entity that carries both trigger
            // buffers.
            var entityToEventTriggers = GetEntityQuery(typeof(PulledTriggersElement), typeof(PulledInnerTriggersElement));

            var entity = entityToEventTriggers.GetSingletonEntity();
            // Each buffer's contents are copied into a managed array, so the saved data does not
            // depend on the buffers after this call.
            var pulledTriggers = EntityManager.GetBuffer<PulledTriggersElement>(entity).AsNativeArray().ToArray();
            var pulledInnerTriggers = EntityManager.GetBuffer<PulledInnerTriggersElement>(entity).AsNativeArray().ToArray();

            saveContainer.triggersSaveData = new EventTriggersSaveData()
            {
                pulledTrigger = pulledTriggers,
                pulledInnerTrigger = pulledInnerTriggers
            };
        }
        #endregion
    }
}
