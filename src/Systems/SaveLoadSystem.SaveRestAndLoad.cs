/*
 * Collects the rest of the world state into a SaveContainer: the airship market, enemy spawners
 * and interest points not on buildings, worker priorities, the Twitch poll, achievements, maps,
 * resources, settings and disasters. It then serializes the container to disk on a background
 * thread. Loading runs in two phases across frames: a worker thread reads the file, and once the
 * shared finish flags allow it, the main thread hands the result over as LoadData and queues a
 * scene load. Timed autosaves are issued as SaveRequest entities that pick a rotating AutoSave_N
 * slot. The members share _processThread, _saveLoadStringBuilder, the _load* flags, _loadedData
 * and the autosave counter.
 */
using Components;
using Components.RawComponents;
using Components.RawComponents.UIComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using DefaultNamespace;
using Door407.Integrations.Runtime;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.ConfigOverrides;
using Systems.GameStateSystems;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UI;
using UI.MainMenuScripts;
using UI.Sandbox;
using TMPro;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Utility;
using Utility.EnumsStorage;
using Debug = UnityEngine.Debug;
using Object = System.Object;
using NativeContainers = Utility.NativeContainers;

namespace Systems
{
    public partial class SaveLoadSystem : SystemBase
    {
        private void SaveMarket(ref SaveContainer saveContainer)
        {
            // Without an airship nothing is written, and marketSaveData keeps whatever value the
            // container already had.
            if (!HasSingleton<Airship>())
                return;

            Entity airshipEntity = GetSingletonEntity<Airship>();

            // An airship that is falling or fleeing is skipped entirely, so no market data is
            // recorded for it.
            if (HasComponent<AirshipFall>(airshipEntity) || HasComponent<AirshipFlee>(airshipEntity))
                return;

            Airship airship = GetSingleton<Airship>();

            // Optional airship components are stored as null when the entity lacks them. The loop
            // flag becomes true for any positive stored value. Shared market flags are taken from
            // GameState.CommonState instead of from the entity.
            saveContainer.marketSaveData = new MarketSaveData()
            {
                airship = airship,

                airshipTranslation = GetComponent<Translation>(airshipEntity).Value,
                airshipRotation = GetComponent<Rotation>(airshipEntity).Value.value,

                airshipFlight = HasComponent<AirshipFlight>(airshipEntity)
                    ? GetComponent<AirshipFlight>(airshipEntity)
                    : null,

                airshipUnloading = HasComponent<AirshipUnloading>(airshipEntity)
                    ? GetComponent<AirshipUnloading>(airshipEntity)
                    : null,

                airshipResourcesDeal = HasComponent<AirshipResourcesDeal>(airshipEntity)
                    ? GetComponent<AirshipResourcesDeal>(airshipEntity)
                    : null,

                animationLoop = GetComponent<MmAnimationPropertyLoop>(airshipEntity).Value > 0,
                animationState = GetComponent<MmAnimationPropertyType>(airshipEntity).Value,
                animationTime = GetComponent<MmAnimationPropertyTime>(airshipEntity).Value,

                repeatDealState = GameState.CommonState.repeatDeal,
                lastMarketDeal = GameState.CommonState.lastMarketDeal,
                openAfterUnloadState = GameState.CommonState.openMarketAfterUnload,
                openNotEnoughState = GameState.CommonState.openMarketNotEnough
            };
        }

        private void SaveEnemySpawnersNotOnBuildings(ref SaveContainer saveContainer)
        {
            // The list uses a Temp allocation, so it is copied into a managed array before the
            // method returns.
            NativeList<EnemySpawnerSaveData> enemySpawnersSaveData = new NativeList<EnemySpawnerSaveData>(Allocator.Temp);

            // Run executes the job synchronously on the calling thread, so the list is fully
            // populated by the time ToArray reads it.
            new Save_enemy_spawners_not_on_building_Job
            {
                enemySpawners = enemySpawnersSaveData,
                spawners = GetComponentDataFromEntity<EnemySpawner>(true),
                triggerSpawners = GetComponentDataFromEntity<EnemyTriggerSpawner>(true),
            }.Run(Save_enemy_spawners_not_on_building_Query);

            saveContainer.enemySpawnersSaveData = enemySpawnersSaveData.ToArray();
        }

        /// <summary>
        /// The entity-to-reference mapping built by the caller is passed into the job along with
        /// read-only type handles for the saved components.
        /// </summary>
        private void SaveEnemyInterestPointsNotOnBuildings(NativeParallelHashMap<Entity, EntityMappingRef> mapping, ref SaveContainer saveContainer)
        {
            NativeList<EnemyCitizenInterestPointSaveData> enemyInterestPoints = new NativeList<EnemyCitizenInterestPointSaveData>(Allocator.Temp);

            new Save_enemy_interest_points_not_on_building_Job
            {
                mapping = mapping,
                enemyCitizenInterestPoints = enemyInterestPoints,
                __eTypeHandle = GetEntityTypeHandle(),
                __translationTypeHandle = GetComponentTypeHandle<Translation>(true),
                __rotationTypeHandle = GetComponentTypeHandle<Rotation>(true),
                __objectIdTypeHandle = GetComponentTypeHandle<ObjectId>(true),
                __interestPointTypeHandle = GetComponentTypeHandle<EnemyCitizenInterestPoint>(true),
            }.Run(Save_enemy_interest_points_not_on_building_Query);

            saveContainer.enemyCitizenInterestPointsSaveData = enemyInterestPoints.ToArray();
        }

        private void SaveWorkersPriority(ref SaveContainer saveContainer)
        {
            // GetSingletonEntity requires exactly one WorkersDistributionPriority entity.
            // Reinterpret requires WorkersPrioritySaveData to have the same element size as
            // WorkersPriorityBuffer.
            DynamicBuffer<WorkersPriorityBuffer> workersPriorityBuffer = EntityManager.GetBuffer<WorkersPriorityBuffer>(GetSingletonEntity<WorkersDistributionPriority>());
            // The buffer is copied twice, first into a Temp native array and then into a managed
            // array, so the save holds its own copy independent of the buffer.
            saveContainer.workersPrioritySaveData = workersPriorityBuffer.Reinterpret<WorkersPrioritySaveData>().ToNativeArray(Allocator.Temp).ToArray();
        }

        private void SaveTwitchPoll(ref SaveContainer saveContainer)
        {
            // When the integration is not ready or no poll singleton exists, twitchPollSaveData is
            // left untouched.
            if (!TwitchAPI.IntegrationReady || !HasSingleton<TwitchPollSingleton>())
                return;

            Entity twitchPollEntity = GetSingletonEntity<TwitchPollSingleton>();

            var twitchPollData = EntityManager.GetComponentData<TwitchPollSingleton>(twitchPollEntity);
            saveContainer.twitchPollSaveData = new TwitchPollSaveData()
            {
                nextPoolSpawnChance = twitchPollData.nextPoolSpawnChance,
                nextPoolTimeCheck = twitchPollData.nextPoolTimeCheck
            };

            // Both poll lists are copied to arrays after the container object is assigned, because
            // they are written into its fields.
            var twitchPollTypes = EntityManager.GetComponentData<TwitchPollTypesList>(twitchPollEntity);
            saveContainer.twitchPollSaveData.leftPolls = twitchPollTypes.leftPolls.ToArray();
            saveContainer.twitchPollSaveData.processedPolls = twitchPollTypes.processedPolls.ToArray();
        }

        private void SaveAchievements(ref SaveContainer saveContainer)
        {
            // Achievement data is saved only when the store integration is enabled and the
            // singleton exists.
            if (!StoreAPI.IntegrationEnabledInProject || !HasSingleton<AchievementsDataSingleton>())
                return;

            AchievementsDataSingleton achievementsDataSingleton = GetSingleton<AchievementsDataSingleton>();

            // The trained unit types are copied element by element into a new int array. The saved
            // data therefore does not share storage with the singleton.
            int[] trainedUnitTypes = new int[achievementsDataSingleton.trainedUnitTypesUnsafe.Length];

            for (int i = 0; i < achievementsDataSingleton.trainedUnitTypesUnsafe.Length; ++i)
                trainedUnitTypes[i] = achievementsDataSingleton.trainedUnitTypesUnsafe[i];

            saveContainer.achievementsSaveData = new AchievementsSaveData()
            {
                gatheredGold = achievementsDataSingleton.gatheredGold,
                lastGold = achievementsDataSingleton.lastGold,
                siegeMachineWasTrained = achievementsDataSingleton.siegeMachineWasTrained,
                portsDestroyed = achievementsDataSingleton.portsDestroyed,
                marketPartsDestroyed = achievementsDataSingleton.marketPartsDestroyed,
                trainedUnitTypes = trainedUnitTypes
            };
        }

        /// <summary>
        /// Gathers everything not handled by the specialised Save* methods. The mapping is used
        /// only by the wave system's Save call.
        /// </summary>
        private void SaveRestOfData
        (
            NativeParallelHashMap<Entity, EntityMappingRef> mapping,
            ref SaveContainer saveContainer,
            ref DefaultSettingsSingleton defaultSettings,
            ref CurrentSettingsSingleton currentSettings
        )
        {
            // The formation, research and mana helpers each build their own save data from this
            // system.
            saveContainer.formationSaveData = FormationEnvironmentSingleton.GetSaveData(this);

            saveContainer.research = ResearchContainerSingleton.GetSaveData(this);
            saveContainer.manaCounter = ManaCounterSingleton.GetSaveData(this);

            // The friendly global map supplies placements, biome cells, the shoreline SDF and
            // cursed ground. The enemy map contributes only its full cell map.
            var globalMap = SharedNativeContainersUtility.GetContainer<NativeContainers.GlobalMap, GlobalMapFriendlySingleton>(this);
            saveContainer.storableMapPlacements = globalMap.GetPlacementsForSave();

            saveContainer.biomMapFriendly = globalMap.FullCellMap.ToArray();
            saveContainer.biomMapEnemy = SharedNativeContainersUtility.GetContainer<NativeContainers.GlobalMap, GlobalMapEnemySingleton>(this)
                .FullCellMap.ToArray();

            saveContainer.shorelineSDF = globalMap.ShorelineSDFMap.ToArray();

            // Cursed ground cells are stored only for the Undead faction, and the field stays
            // unset for others.
            if (currentSettings.missionConfiguration.faction == MissionConfiguration.GameFaction.Undead)
                saveContainer.cursedGround = globalMap.CursedGroundCells.ToArray();

            //caches
            saveContainer.deathCounter = GetSingleton<KilledEnemiesCounterSingleton>();
            // These singletons are copied by value, and each GetSingleton requires its singleton
            // to exist.
            saveContainer.populationTick = GetSingleton<PopulationTickSingleton>();
            saveContainer.sessionTime = GetSingleton<CurrentSessionTimeSingleton>();
            saveContainer.foodConsumingTick = GetSingleton<FoodConsumingTickSingleton>();

            //stat map
            saveContainer.currentFood = GetSingleton<CurrentFood>();
            saveContainer.currentMoney = GetSingleton<CurrentMoney>();
            saveContainer.currentWood = GetSingleton<CurrentWood>();
            saveContainer.currentStone = GetSingleton<CurrentStone>();
            saveContainer.currentIron = GetSingleton<CurrentIron>();
            saveContainer.currentSouls = GetSingleton<CurrentSouls>();
            saveContainer.currentBones = GetSingleton<CurrentBones>();
            saveContainer.currentSpirit = GetSingleton<CurrentSpirit>();

            saveContainer.customResource = GetSingleton<CustomResourceSingleton>();

            // Day statistics are written only when non-empty; otherwise resourceStat keeps its
            // prior value.
            if (!this.GetSingleton<ResourceStatSingleton>().Container.DayStats.IsEmpty)
                saveContainer.resourceStat = this.GetSingleton<ResourceStatSingleton>().Container.DayStats.ToArray();

            // A missing Tutorial singleton is saved as null.
            saveContainer.tutorial = HasSingleton<Tutorial>()
                ? GetSingleton<Tutorial>()
                : null;

            saveContainer.globalRepairSingleton = GetSingleton<GlobalRepairSingleton>();

            // The wave system receives the entity mapping so that wave data can refer to saved
            // entities.
            saveContainer.wavesConfigSaveData = World.GetExistingSystem<WavesSpawnSystem>().Save(mapping);

            saveContainer.disastersConfigSaveData = World.GetExistingSystem<DisastersSystem>().Save();

            // The static fog map is copied from a static field on FogOfWarCalculationSystem.
            saveContainer.fogMapStatic = FogOfWarCalculationSystem.FogMapStatic.ToArray();

            saveContainer.difficultyIndex = currentSettings.difficultyIndex;
            // The mission index and difficulty index saved here are also written into the profile
            // header by DoAsyncSave.
            saveContainer.missionIndex = currentSettings.missionConfiguration.missionId;
            saveContainer.mapSeed = currentSettings.missionDifficultyConfiguration.mapGenerator.data.seed;

            // The save version comes from the default settings, the same value DoAsyncSave writes
            // into the header.
            saveContainer.saveVersion = defaultSettings.сommonConfiguration.currentSavesVersion;
            saveContainer.resourcesStatisticSaveData = ResourcesStatisticSaveData.GetFromState();

            //формация камеры
            saveContainer.cameraSlots = GetBuffer<CameraSlot>(GetSingletonEntity<CameraSlot>()).AsNativeArray().ToArray();

            //overrides
            if (currentSettings.sandboxOverride.HasValue)
                saveContainer.sandboxOverrideSaveData = currentSettings.sandboxOverride.Value.Save();

            // Each override is saved only when present on the current settings.
            if (currentSettings.endlessOverride.HasValue)
                saveContainer.endlessOverrideSaveData = currentSettings.endlessOverride.Value.Save();

            // This check reads GameState.Settings rather than the currentSettings parameter; the
            // attack set is stored only for Sandbox missions.
            if (GameState.Settings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox)
            {
                saveContainer.sandboxAttackSet = GameState.SandboxAttackSet.Save();
            }

            // Caravan waypoints are always saved, whatever the mission type.
            saveContainer.genericWaypoints = World.GetExistingSystem<CaravanSystem>().SaveWaypoints();

            // Disaster singletons are read only when a disasters config exists. Each of the three
            // is saved independently and only if it is present.
            if (GameState.DisastersConfig.IsCreated)
            {
                if (HasSingleton<CurrentDisasterSingleton>())
                {
                    saveContainer.currentDisasterSaveData = GetSingleton<CurrentDisasterSingleton>();
                }

                if (HasSingleton<StartDisasterSingleton>())
                {
                    saveContainer.startDisasterSaveData = GetSingleton<StartDisasterSingleton>();
                }

                if (HasSingleton<EndDisasterSingleton>())
                {
                    saveContainer.endDisasterSaveData = GetSingleton<EndDisasterSingleton>();
                }
            }
        }

        /// <summary>
        /// Runs on the main thread up to the thread start. It first emits a
        /// UIBridgeCommandSaveStarted entity, then reads every ECS or GameState value it needs into
        /// locals. The worker thread therefore only touches strings, the container and the settings
        /// struct.
        /// </summary>
        private void DoAsyncSave(SaveContainer saveData, DefaultSettingsSingleton settings)
        {
            EntityManager.CreateEntity(typeof(UIBridgeCommandSaveStarted));

            SaveRequest saveRequest = GetSingleton<SaveRequest>();
            String saveFilename = saveRequest.SaveName.Value;
            String profilePath = Profiles.CurrentProfilePath;
            Int32 saveDataDifficultyIndex = saveData.difficultyIndex;

            Int32 headerSpecialIndex;

            // Endless-without-infinity-waves takes precedence over sandbox cheats. For example, a
            // Sandbox mission whose override has any cheat yields SandboxCheats, and any other
            // game yields None.
            if (GameState.Settings.missionConfiguration.type == MissionConfiguration.MissionType.Endless
                && GameState.HasNoInfinityWaves)
            {
                headerSpecialIndex = (Int32)SpecialHeaderValue.EndlessSaveWithoutInfinityWaves;
            }
            else if (GameState.Settings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox
                     && GameState.Settings.sandboxOverride is { cheats: { HasAnyCheat: true } })
            {
                headerSpecialIndex = (Int32)SpecialHeaderValue.SandboxCheats;
            }
            else
            {
                headerSpecialIndex = (Int32)SpecialHeaderValue.None;
            }

            // The enum is computed before the thread starts, so the worker does not read
            // GameState.
            var specialHeaderValue = (SpecialHeaderValue)headerSpecialIndex;

            // The thread is kept in _processThread, the same field the load path uses.
            _processThread =
                new Thread
                (
                    () =>
                    {
                        FileStream fileHandle = null;
                        FileStream profileFileHandle = null;

                        try
                        {
                            BinaryFormatter binaryFormatter = new BinaryFormatter();

                            // The full path is built by appending the save name directly to the
                            // profile path with no separator inserted. The directory check uses
                            // the profile path alone, before the name is appended.
                            _saveLoadStringBuilder.Clear();
                            _saveLoadStringBuilder.Append(profilePath);

                            if (!Directory.Exists(_saveLoadStringBuilder.ToString()))
                                Directory.CreateDirectory(_saveLoadStringBuilder.ToString());

                            _saveLoadStringBuilder.Append(saveFilename);

                            // Writing empty text truncates any existing file first. File.Open with
                            // OpenOrCreate does not truncate, so without this a shorter new save
                            // would leave trailing bytes from the old one.
                            File.WriteAllText(_saveLoadStringBuilder.ToString(), string.Empty);

                            fileHandle = File.Open
                            (
                                _saveLoadStringBuilder.ToString(),
                                FileMode.OpenOrCreate,
                                FileAccess.ReadWrite,
                                FileShare.ReadWrite
                            );

                            // The whole container object graph is written with BinaryFormatter.
                            binaryFormatter.Serialize(fileHandle, saveData);

                            // The header is written after the data. It receives the builder, which
                            // still holds the save path, and returns its own stream through the
                            // out parameter so that finally can close it.
                            Profiles.SaveProfileToHeader
                            (
                                out profileFileHandle,
                                _saveLoadStringBuilder,
                                binaryFormatter,
                                new ProfileSaveHeader
                                (
                                    saveData.missionIndex,
                                    saveDataDifficultyIndex,
                                    settings.сommonConfiguration.currentSavesVersion,
                                    specialHeaderValue
                                )
                            );

                            // A null argument signals success to the callback. The callback runs
                            // on the worker thread, not the main thread.
                            _saveCallback(null);
                        }
                        catch (Exception e)
                        {
                            // Any exception from directory creation, writing or the header goes to
                            // the same callback.
                            _saveCallback(e);
                        }
                        finally
                        {
                            // Both handles are closed whatever the outcome. Either can still be
                            // null if the failure happened before it was opened.
                            profileFileHandle?.Close();
                            fileHandle?.Close();
                        }
                    }
                );

            _processThread.Start();
        }

        /// <summary>
        /// Runs every update while a LoadRequest exists. On the first pass it starts the reader
        /// thread. Later passes return until _loadFinished is set, then reset both flags and
        /// consume the request. The finishing pass acts only if the load succeeded.
        /// </summary>
        private void ProcessLoad()
        {
            if (!HasSingleton<LoadRequest>())
                return;

            if (_loadStarted)
            {
                // While the reader is still running, the request stays in place and nothing else
                // happens.
                if (!_loadFinished)
                    return;

                _loadFinished = false;
                _loadStarted = false;

                LoadRequest loadRequest = GetSingleton<LoadRequest>();

                // The request is destroyed before the success check, so a failed load is not
                // retried with the same request.
                EntityManager.DestroyEntity(GetSingletonEntity<LoadRequest>());

                if (!_loadSuccessfull)
                    return;

                // When a game is already running, the TutorialCheckSettedUp singleton entity is
                // removed. GetSingletonEntity requires it to exist.
                if (HasSingleton<GameRunningSingleton>())
                    EntityManager.DestroyEntity(GetSingletonEntity<TutorialCheckSettedUp>());

                Options.Options.Instance.currentMissionOpenState = MissionOpenState.Load;
                Profiles.RefreshMapDataForLoadingSave(loadRequest.NameToLoad.ToString());

                Entity loadSceneDataEntity = EntityManager.CreateEntity(typeof(LoadSceneData));

                // The success flag is cleared so a later request starts from a clean state;
                // _loadedData is then handed over through the LoadData entity.
                _loadSuccessfull = false;

                Entity loadDataEntity = EntityManager.CreateEntity(typeof(LoadData));
                EntityManager.SetComponentData(loadDataEntity, new LoadData { LoadedData = _loadedData });

                // The scene index is 2 for a request made from the menu and 5 otherwise. Single
                // mode unloads the currently loaded scenes.
                EntityManager.SetComponentData
                (
                    loadSceneDataEntity,
                    new LoadSceneData
                    {
                        sceneIndex = loadRequest.FromMenu ? 2 : 5,
                        sceneLoadMode = LoadSceneMode.Single
                    }
                );
            }
            else
            {
                LoadRequest loadRequest = GetSingleton<LoadRequest>();

                String loadFilename = loadRequest.NameToLoad.Value;
                String profilePath = Profiles.CurrentProfilePath;

                // The flags are set before the thread starts, so the next update takes the waiting
                // branch.
                _loadStarted = true;
                _loadFinished = false;

                _processThread = new Thread
                (
                    () =>
                    {
                        FileStream fileHandle = null;

                        try
                        {
                            BinaryFormatter binaryFormatter = new BinaryFormatter();

                            // The path is the same profile-path-plus-name concatenation used for
                            // saving.
                            _saveLoadStringBuilder.Clear();
                            _saveLoadStringBuilder.Append(profilePath);
                            _saveLoadStringBuilder.Append(loadFilename);

                            if (File.Exists(_saveLoadStringBuilder.ToString()))
                            {
                                fileHandle = File.Open
                                (
                                    _saveLoadStringBuilder.ToString(),
                                    FileMode.Open,
                                    FileAccess.Read,
                                    FileShare.ReadWrite
                                );

                                // The as cast yields null instead of throwing when the stream
                                // holds a different type.
                                SaveContainer saveContainer = binaryFormatter.Deserialize(fileHandle) as SaveContainer;

                                _loadCallback(saveContainer, null);
                            }
                            else
                            {
                                // A missing file is reported through the callback as an exception,
                                // not thrown.
                                _loadCallback(null, new Exception("Save not exist!"));
                            }
                        }
                        catch (Exception e)
                        {
                            _loadCallback(null, e);
                        }
                        finally
                        {
                            fileHandle?.Close();
                        }
                    }
                );

                _processThread.Start();
            }
        }

        /// <summary>
        /// Once a win or lose state exists, a queued SaveRequest is dropped. A save already marked
        /// as started is left to finish.
        /// </summary>
        private void PreventSaveOnWinLose()
        {
            if (!HasSingleton<WinLoseSingleton>())
                return;

            if (!_saveStarted && HasSingleton<SaveRequest>())
                EntityManager.DestroyEntity(GetSingletonEntity<SaveRequest>());
        }

        /// <summary>
        /// Autosave runs only in a running game with settings and no win or lose state. It also
        /// pauses while interrupted, while the main menu is open, or while the game is stopped and
        /// the window is unfocused. In those cases the timer does not advance.
        /// </summary>
        void ProcessAutoSave()
        {
            if (!HasSingleton<GameRunningSingleton>() || !HasSingleton<DefaultSettingsSingleton>() || HasSingleton<WinLoseSingleton>())
                return;

            if (HasSingleton<AutoSaveInterruptCommand>() || GameState.UIState.mainMenuOpened ||
                (GameState.CommonState.timeSpeed == TimeSpeed.Stop && !Application.isFocused))
                return;

            MainSettings mainSettings = this.GetSingleton<DefaultSettingsSingleton>().сommonConfiguration.currentMainSettings.data;

            // Each state maps to an interval in minutes; Disable does nothing, so the timer is
            // frozen. The slot count is autoSaveCount plus one; for example, Auto10 with
            // autoSaveCount 2 saves every 600 seconds into up to three slots.
            switch (mainSettings.autoSaveState)
            {
                case AutoSaveState.Disable:
                    break;
                case AutoSaveState.Auto5:
                    DoAutoSaveCheck(5, mainSettings.autoSaveCount + 1);
                    break;
                case AutoSaveState.Auto10:
                    DoAutoSaveCheck(10, mainSettings.autoSaveCount + 1);
                    break;
                case AutoSaveState.Auto15:
                    DoAutoSaveCheck(15, mainSettings.autoSaveCount + 1);
                    break;
                case AutoSaveState.Auto20:
                    DoAutoSaveCheck(20, mainSettings.autoSaveCount + 1);
                    break;
                case AutoSaveState.Auto25:
                    DoAutoSaveCheck(25, mainSettings.autoSaveCount + 1);
                    break;
                case AutoSaveState.Auto30:
                    DoAutoSaveCheck(30, mainSettings.autoSaveCount + 1);
                    break;
                case AutoSaveState.Auto1:
                    DoAutoSaveCheck(1, mainSettings.autoSaveCount + 1);
                    break;
            }
        }

        /// <summary>
        /// Advances a real-time counter and, once it reaches the interval, picks an autosave slot
        /// and queues a SaveRequest.
        /// </summary>
        void DoAutoSaveCheck(float timeInterval, int maxCount)
        {
            _autoSavesIndices ??= new List<int>();

            // The free-slot list is rebuilt as 1..maxCount whenever its size differs from
            // maxCount, which includes after any earlier removal. For example, maxCount 3 gives
            // [1, 2, 3].
            if (_autoSavesIndices.Count != maxCount)
            {
                _autoSavesIndices.Clear();
                for (var i = 0; i < maxCount; i++)
                    _autoSavesIndices.Add(i + 1);
            }

            // The interval is converted from minutes to seconds. The counter uses unscaled time,
            // so game speed does not change the interval.
            var autoSaveCheckTime = timeInterval * 60;
            // When the interval has elapsed but a save or load request is pending, control falls
            // to the else branch. The counter keeps growing, and the save fires as soon as the
            // requests clear.
            if (_currentCounter >= autoSaveCheckTime && !HasSingleton<SaveRequest>() && !HasSingleton<LoadRequest>())
            {
                String saveFolder = Profiles.CurrentProfilePath;
                // Slot 1 is used when the folder is missing or holds no autosaves.
                var lastIndex = 1;

                if (Directory.Exists(saveFolder))
                {
                    // Keeps only extensionless files whose lowercased name ends in autosave_
                    // followed by a digit in the range, ordered oldest first by last write time.
                    var autoSaves = new DirectoryInfo(saveFolder)
                                    .GetFileSystemInfos()
                                    .Where
                                    (
                                        f => (f.Attributes & FileAttributes.Directory) == 0 
                                             && String.IsNullOrEmpty(f.Extension) 
                                             && Regex.IsMatch(f.Name.ToLower(), $"autosave_[1-{maxCount}]$")
                                    )
                                    .OrderBy(f => f.LastWriteTime)
                                    .ToList();

                    if (autoSaves.Count != 0)
                    {
                        // While slots are still free, used numbers are removed from the list and
                        // the lowest remaining one is chosen. For example, with maxCount 3 and
                        // files AutoSave_1 and AutoSave_3, the list becomes [2] and slot 2 is
                        // used.
                        if (autoSaves.Count < maxCount)
                        {
                            for (var i = 0; i < autoSaves.Count; i++)
                            {
                                // The text after the first underscore is parsed as the slot
                                // number.
                                if (Int32.TryParse(autoSaves[i].Name.Split('_')[1], out var number))
                                {
                                    if (_autoSavesIndices.Contains(number))
                                        _autoSavesIndices.Remove(number);
                                }
                            }

                            if (_autoSavesIndices.Count == 0)
                            {
                                lastIndex = autoSaves.Count + 1;
                            }
                            else
                            {
                                lastIndex = _autoSavesIndices[0];
                            }
                        }
                        else
                        {
                            // When every slot is taken, the oldest file's number is reused, so
                            // that file is overwritten.
                            Int32.TryParse(autoSaves[0].Name.Split('_')[1], out lastIndex);
                        }
                    }
                }

                // The queued request is marked as an autosave, and the counter restarts from zero.
                Entity saveRequestEntity = EntityManager.CreateEntity(typeof(SaveRequest));
                EntityManager.SetComponentData
                (
                    saveRequestEntity,
                    new SaveRequest
                    {
                        IsAutoSave = true,
                        SaveName = $"AutoSave_{lastIndex}"
                    }
                );

                _currentCounter = 0;
            }
            else
            {
                // Between saves the counter accumulates unscaled frame time.
                _currentCounter += UnityEngine.Time.unscaledDeltaTime;
            }
        }
    }
}
