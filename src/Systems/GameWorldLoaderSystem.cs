/*
 * Loads a game world over several frames, as a state machine in the initialization group that runs
 * only while a load-request singleton and the prefab map singleton exist. The first frame builds
 * the current settings from either a save (LoadData) or a restart request (RestartData). It also
 * turns config arrays and curves into native containers, shows loading hints and starts async
 * cutscene and video loads. For a new game, the map generator and the environment spawner run
 * asynchronously and hand their results back through single-slot queues that later states poll, so
 * a phase advances only once its result is there. When all cutscene handles are done the world is
 * finalized and the time scale is set to 0; resetting on start and stop lets the same system run
 * another load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Attributes;
using Components;
using Components.SingletonComponents;
using UI;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Playables;
using UnityEngine.Rendering;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;
using UnityEngine.Video;
using Utility;
using Utility.NativeContainers;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Input = UnityEngine.Input;
using Systems.WorldLoading;
using Components.RawComponents;
using ScriptableObjectDefinitions;
using LocalizationStrings = UI.LocalizationStrings;
using ScriptableObjectDefinitions.Structs;
using ScriptableObjectDefinitions.ConfigOverrides;
using Utility.BlittableAnimationCurve;

namespace Systems
{
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public partial class GameWorldLoaderSystem : SystemBase
    {
        /// <summary>
        /// Each OnUpdate does the work of exactly one state. The Processing states stay put until
        /// their async result or progress lets them move on, and ReadyToRun does nothing.
        /// </summary>
        private enum WorldLoadState { Prepare, MapGenerationStart, MapGenerationProcessing, InstantiationStart, InstantiationProcessing, ObstaclesProcessing, Finished, ReadyToRun}
        private WorldLoadState _worldLoadState;

        private DefaultSettingsSingleton _defaultSettings;
        private CurrentSettingsSingleton _currentSettings;
        /// <summary>
        /// Read from PrefabsMapSingleton in Prepare and passed on to the sandbox overrides and the
        /// environment spawner.
        /// </summary>
        private NativeParallelHashMap<int, Entity> _prefabsMap;
        private Dictionary<ComponentSystemBase, MissionConfiguration.GameFaction> _cachedFactionSystems;

        /// <summary>
        /// Filled by the map generator's completion callback. ProcessNewGameGeneration polls its
        /// Count and StartNewGameInstantiation dequeues from it; one generation runs per load,
        /// hence capacity 1.
        /// </summary>
        private Queue<(GlobalMap globalMap, GlobalMap globalMapEnemy)> _mapGenerationHandler;
        /// <summary>
        /// Receives the environment spawner's result list through its callback, one entry per load.
        /// </summary>
        private Queue<List<PrefabSpawnData>> _prefabsSpawnHandler;

        private int _totalProcessedObstacles;

        /// <summary>
        /// Collects every async cutscene or video load started in PreloadCutscenes; the Finished
        /// state waits on them through ProcessCutscenesLoad.
        /// </summary>
        private List<AsyncOperationHandle> _cutScenesHandles;

        private NativeArray<NavigationObstacleBase> _obstacles;
        private NativeArray<LocalToWorld> _matrices;
        private NativeArray<Entity> _entities;

        private LoadData _loadData;

        /// <summary>
        /// The player-side and enemy maps taken from the generation result in
        /// StartNewGameInstantiation.
        /// </summary>
        private GlobalMap _globalMap;
        private GlobalMap _globalMapEnemy;

        private float _generationProgress;
        
        private GlobalKeyword _factionKeyword;
        private ComputeBuffer _freeRangeGrassBuffer;

        /// <summary>
        /// Returns to Prepare and empties the queues and the handle list, so a new load cannot pick
        /// up a previous load's generation or spawn results. Settings fields are not cleared here
        /// because Prepare reads them again.
        /// </summary>
        private void ResetState()
        {
            _worldLoadState = WorldLoadState.Prepare;
            _loadData = null;
            _totalProcessedObstacles = 0;
            _generationProgress = 0;
            _mapGenerationHandler.Clear();
            _prefabsSpawnHandler.Clear();
            _cutScenesHandles.Clear();
        }
        
        [ExcludeFromDocs]
        protected override void OnCreate()
        {
            _cutScenesHandles = new List<AsyncOperationHandle>();
            _factionKeyword = GlobalKeyword.Create("UNDEAD_FACTION");
            _mapGenerationHandler = new Queue<(GlobalMap globalMap, GlobalMap globalMapEnemy)>(1);
            _prefabsSpawnHandler = new Queue<List<PrefabSpawnData>>(1);
            // With both requirements, the system updates only while both singletons exist; once
            // either is gone it stops running, and OnStopRunning resets the state.
            RequireSingletonForUpdate<BeginGameWorldLoadingSingleton>();
            RequireSingletonForUpdate<PrefabsMapSingleton>();
        }
        
        [ExcludeFromDocs]
        protected override void OnStopRunning()
        {
            ResetState();
        }
        
        [ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            // Every time the system starts running again, a fresh load begins at Prepare.
            ResetState();
        }
        
        protected override void OnDestroy()
        {
            // The grass buffer may never have been created, so a null buffer is skipped.
            if (_freeRangeGrassBuffer == null) return;
            
            _freeRangeGrassBuffer.Release();
            _freeRangeGrassBuffer.Dispose();
        }
        
        [ExcludeFromDocs]
        protected override void OnUpdate()
        {
            switch (_worldLoadState)
            {
                case WorldLoadState.Prepare:
                {
                    // The time scale is forced to 1 for the whole load; the Finished state sets it
                    // to 0 once the world is ready.
                    UnityEngine.Time.timeScale = 1;
                    // Default settings and the prefab map are read before PrepareLoadData because
                    // that method uses both.
                    _defaultSettings = GetSingleton<DefaultSettingsSingleton>();
                    _prefabsMap = GetSingleton<PrefabsMapSingleton>().prefabsMap;
                    
                    PrepareLoadData();
                    
                    // Read only after PrepareLoadData, which may just have created and written
                    // this singleton; reading it earlier would give stale values or none. If
                    // neither LoadData nor RestartData exists, this relies on a settings singleton
                    // that already exists.
                    _currentSettings = GetSingleton<CurrentSettingsSingleton>();
                    ShowLoadingTips();
                    BeginWorldLoad();
                    PreloadCutscenes();
                    
                    _worldLoadState = WorldLoadState.MapGenerationStart;
                    break;
                }
                case WorldLoadState.MapGenerationStart:
                {
                    StartGeneration();
                    _worldLoadState = WorldLoadState.MapGenerationProcessing;
                    break;
                }
                case WorldLoadState.MapGenerationProcessing:
                {
                    // Each processing phase passes a larger value to the progress bar: 0.5 during
                    // generation, 0.75 during instantiation and 1 for obstacles.
                    ProcessProgressBar(0.5f);
                    ProcessGeneration();
                    break;
                }
                case WorldLoadState.InstantiationStart:
                {
                    StartInstantiation();
                    _worldLoadState = WorldLoadState.InstantiationProcessing;
                    break;
                }
                case WorldLoadState.InstantiationProcessing:
                {
                    ProcessProgressBar(0.75f);
                    ProcessInstantiation();
                    break;
                }
                case WorldLoadState.ObstaclesProcessing:
                {
                    ProcessProgressBar(1);
                    GameObstaclesProcessing();
                    break;
                }
                case WorldLoadState.Finished:
                {
                    // Stays in Finished and checks again every frame until the cutscene loads
                    // report done.
                    if (!ProcessCutscenesLoad())
                        break;
                    
                    WorldLoadingFinished();
                    PrepareSystems();
                    PrepareShaderState();
                    // The world is left paused once it is ready to run.
                    UnityEngine.Time.timeScale = 0;
                    _worldLoadState = WorldLoadState.ReadyToRun;
                    break;
                }
                case WorldLoadState.ReadyToRun:
                {
                    // Nothing happens here until the system stops and starts again.
                    break;
                }
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// LoadData takes precedence: if it exists, RestartData is never read.
        /// </summary>
        private void PrepareLoadData()
        {
            if (HasSingleton<LoadData>())
            {
                _loadData = GetSingleton<LoadData>();

                // Creates the entity that holds the settings singleton; SetSingleton below fills
                // it through the query.
                EntityManager.CreateEntity(typeof(CurrentSettingsSingleton));

                // The mission id comes from the save, checked against the common configuration by
                // GetValidMissionId.
                var missionID = _loadData.LoadedData.GetValidMissionId(_defaultSettings.сommonConfiguration);
                var missionConfiguration = _defaultSettings.сommonConfiguration.GetMissionById(missionID);
                var currentSettingsSingleton = new CurrentSettingsSingleton
                {
                    globalSettings = _defaultSettings.сommonConfiguration.globalSettings,
                    missionConfiguration = missionConfiguration,
                    difficultyIndex = _loadData.LoadedData.difficultyIndex,
                    isNewGame = false
                };
                var entityQuery = GetEntityQuery(typeof(CurrentSettingsSingleton));
                
                if (_loadData.LoadedData.sandboxOverrideSaveData is {} sandboxOverride)
                    sandboxOverride.Load().OverrideMissionConfig(ref currentSettingsSingleton, _defaultSettings.сommonConfiguration.globalSandboxConfig, EntityManager, _prefabsMap);
                
                if (_loadData.LoadedData.endlessOverrideSaveData is {} endlessOverride)
                    endlessOverride.Load().OverrideMissionConfig(ref currentSettingsSingleton, true);

                // The seed is assigned after both overrides, so the saved seed is what ends up in
                // the settings even if an override writes that field.
                currentSettingsSingleton.missionDifficultyConfiguration.mapGenerator.data.seed = _loadData.LoadedData.mapSeed;
                
                entityQuery.SetSingleton(currentSettingsSingleton);

                return;
            }
            
            // A restart is a new game (isNewGame true), so the map is generated again rather than
            // restored.
            if(HasSingleton<RestartData>())
            {
                var restartData = GetSingleton<RestartData>();

                EntityManager.CreateEntity(typeof(CurrentSettingsSingleton));

                var missionConfiguration = _defaultSettings.сommonConfiguration.GetMissionById(restartData.missionId);
                var currentSettingsSingleton = new CurrentSettingsSingleton
                {
                    globalSettings = _defaultSettings.сommonConfiguration.globalSettings,
                    missionConfiguration = missionConfiguration,
                    difficultyIndex = restartData.difficultyIndex,
                    isNewGame = true
                };
                
                // seedOverride is set before the override calls, so those calls can still replace
                // it.
                currentSettingsSingleton.missionDifficultyConfiguration.mapGenerator.data.seedOverride = restartData.seedOverride;
                
                var entityQuery = GetEntityQuery(typeof(CurrentSettingsSingleton));

                if (restartData.sandboxOverride != null)
                    restartData.sandboxOverride.Value.OverrideMissionConfig
                        (ref currentSettingsSingleton, _defaultSettings.сommonConfiguration.globalSandboxConfig, EntityManager,
                            _prefabsMap);
                
                // The endless override gets false here, whereas the load path above passes true.
                if (restartData.endlessOverride != null)
                    restartData.endlessOverride.Value.OverrideMissionConfig
                        (ref currentSettingsSingleton, false);
                
                entityQuery.SetSingleton(currentSettingsSingleton);
            }
        }
        
        private void ShowLoadingTips()
        {
            if (_currentSettings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox)
            {
                // Sandbox missions show all sandbox hints in their configured order, without
                // filtering or shuffling.
                LoadingProgressBar.ShowHints(_currentSettings.globalSettings.data.loadHintsSettings.sandBoxHints.Select(LocalizationStrings.GetUIString).ToArray());
                return;
            }

            // Endless missions use the override's own hints, but only when an endless override
            // exists and its hint list is non-null; otherwise they fall through to the general
            // hints.
            if (_currentSettings.missionConfiguration.type == MissionConfiguration.MissionType.Endless && 
                _currentSettings.endlessOverride is {} endlessOverride && endlessOverride.hints != null)
            {
                LoadingProgressBar.ShowHints(_currentSettings.endlessOverride.Value.hints
                    .Select(h => LocalizationStrings.GetUIString(h.localeKey))
                    .ToArray());
                return;
            }
            
            // Keeps only the hints whose supportedMissions contain the current difficulty
            // configuration, then shuffles them by sorting on a fresh Guid. For example, 5 hints
            // of which 3 match gives those 3 in random order.
            LoadingProgressBar.ShowHints(_currentSettings.globalSettings.data.loadHintsSettings.hints
                .Where(h => h.supportedMissions.Contains(_currentSettings.missionDifficultyConfiguration))
                .OrderBy(_ => Guid.NewGuid())
                .Select(h => LocalizationStrings.GetUIString(h.localeKey))
                .ToArray());
        }
        
        /// <summary>
        /// Rebuilds, for every load, the native and blittable copies that jobs read from the
        /// settings, disposing any earlier copy first.
        /// </summary>
        private void BeginWorldLoad()
        {
            // начало иницализация диаезов и их старт
            if (_currentSettings.missionDifficultyConfiguration.diseasesConfig.diseases.Length != 0)
            {
                // A new game draws fresh disease start times, while a loaded game restores the
                // start times and processed flags from the save.
                if (_currentSettings.isNewGame)
                {
                    
                    if (_currentSettings.missionDifficultyConfiguration.diseasesConfig.diseasesNative.IsCreated)
                        _currentSettings.missionDifficultyConfiguration.diseasesConfig.diseasesNative.Dispose();

                    for (int i = 1; i < _currentSettings.missionDifficultyConfiguration.diseasesConfig.diseases.Length; i++)
                    {
                        var temp = _currentSettings.missionDifficultyConfiguration.diseasesConfig.diseases[i];
                        // The start time is drawn within spawnRange x to y; for example, a range
                        // of (30, 90) yields a value between 30 and 90.
                        temp.startTime = Random.Range(temp.spawnRange.x, temp.spawnRange.y);
                        temp.processed = false;
                        _currentSettings.missionDifficultyConfiguration.diseasesConfig.diseases[i] = temp;
                    }

                    // Any earlier native copy is disposed first because the Persistent allocation
                    // would otherwise leak each time a match is loaded. The copy is taken from the
                    // managed array once the start times are drawn.
                    _currentSettings.missionDifficultyConfiguration.diseasesConfig.diseasesNative = new NativeArray<DiseaseConfiguration>(_currentSettings.missionDifficultyConfiguration.diseasesConfig.diseases, Allocator.Persistent);
                }
                else
                {
                    if (_currentSettings.missionDifficultyConfiguration.diseasesConfig.diseasesNative.IsCreated)
                        _currentSettings.missionDifficultyConfiguration.diseasesConfig.diseasesNative.Dispose();
                    
                    //При загрузке извлекаем также кулдаун таймеры (спавна и окончания диаезов)
                    for (int i = 1; i < _currentSettings.missionDifficultyConfiguration.diseasesConfig.diseases.Length; i++)
                    {
                        var temp = _currentSettings.missionDifficultyConfiguration.diseasesConfig.diseases[i];
                        // Save entries are matched to configured diseases by array position, so
                        // the saved diseases array must be at least as long as the configured one.
                        temp.startTime = _loadData.LoadedData.diseases[i].startTime;
                        temp.processed = _loadData.LoadedData.diseases[i].processed;
                        _currentSettings.missionDifficultyConfiguration.diseasesConfig.diseases[i] = temp;
                    }

                    _currentSettings.missionDifficultyConfiguration.diseasesConfig.diseasesNative = new NativeArray<DiseaseConfiguration>(_currentSettings.missionDifficultyConfiguration.diseasesConfig.diseases, Allocator.Persistent);
                }
            }
            
            // All three native containers are disposed before being rebuilt, because they use
            // Persistent allocations.
            if (_currentSettings.globalSettings.data.armorWeaponMatrixNative.IsCreated)
                _currentSettings.globalSettings.data.armorWeaponMatrixNative.Dispose();
            
            if (_currentSettings.globalSettings.data.pickableSpawnsPerDamageRangeNative.IsCreated)
                _currentSettings.globalSettings.data.pickableSpawnsPerDamageRangeNative.Dispose();
            
            if(_currentSettings.globalSettings.data.pinataPrefabsNative.IsCreated)
                _currentSettings.globalSettings.data.pinataPrefabsNative.Dispose();
            
            // The armor and weapon matrix is copied into a new native array on every load.
            _currentSettings.globalSettings.data.armorWeaponMatrixNative = new NativeArray<float>( _currentSettings.globalSettings.data.armorWeaponMatrix.value, Allocator.Persistent);
            
            // After the dispose above, IsCreated is false here, so whether the map is built
            // depends only on the managed array being non-null and non-empty.
            if (!_currentSettings.globalSettings.data.pickableSpawnsPerDamageRangeNative.IsCreated && _currentSettings.globalSettings.data.pickableSpawnsPerDamageRange != null &&
                _currentSettings.globalSettings.data.pickableSpawnsPerDamageRange.Length > 0)
            {
                // The map starts at capacity 1 and grows as entries are added. Each prefab is
                // stored under its entry's damageRange, so two entries with 3 prefabs each give 6
                // pairs, and entries sharing a damageRange merge under one key.
                _currentSettings.globalSettings.data.pickableSpawnsPerDamageRangeNative = new NativeParallelMultiHashMap< int2, int>(1, Allocator.Persistent);

                for (int i = 0; i < _currentSettings.globalSettings.data.pickableSpawnsPerDamageRange.Length; i++)
                {
                    var pickableSpawns = _currentSettings.globalSettings.data.pickableSpawnsPerDamageRange[i];

                    for (int j = 0; j < pickableSpawns.prefabs.Length; j++)
                    {
                        _currentSettings.globalSettings.data.pickableSpawnsPerDamageRangeNative.Add(pickableSpawns.damageRange, pickableSpawns.prefabs[j]);
                    }
                }
            }
            
            if (!_currentSettings.globalSettings.data.pinataPrefabsNative.IsCreated && _currentSettings.globalSettings.data.pinataPrefabs != null &&
                _currentSettings.globalSettings.data.pinataPrefabs.Length > 0)
            {
                // Pinata prefabs are copied only when the managed array has entries; otherwise the
                // native array stays uncreated.
                _currentSettings.globalSettings.data.pinataPrefabsNative = new NativeArray<int>(_currentSettings.globalSettings.data.pinataPrefabs, Allocator.Persistent);
            }

            // The blittable curve copies are also disposed and then recreated from the managed
            // curves below.
            if (_currentSettings.globalSettings.data.winLoseMoveCurveBlittable.IsCreated)
                _currentSettings.globalSettings.data.winLoseMoveCurveBlittable.Dispose();
            
            if (_currentSettings.globalSettings.data.meteoriteExplosionCameraShakeCurveBlittable.IsCreated)
                _currentSettings.globalSettings.data.meteoriteExplosionCameraShakeCurveBlittable.Dispose();
            
            if (_currentSettings.globalSettings.data.meteoriteFlyCameraShakeCurveBlittable.IsCreated)
                _currentSettings.globalSettings.data.meteoriteFlyCameraShakeCurveBlittable.Dispose();
            
            _currentSettings.globalSettings.data.winLoseMoveCurveBlittable = CurveConversion.ToDotsAnimationCurve(_currentSettings.globalSettings.data.winLoseMoveCurve);
            _currentSettings.globalSettings.data.meteoriteExplosionCameraShakeCurveBlittable = CurveConversion.ToDotsAnimationCurve(_currentSettings.globalSettings.data.meteoriteSpellData.meteoriteExplosionCameraShakeCurve);
            _currentSettings.globalSettings.data.meteoriteFlyCameraShakeCurveBlittable = CurveConversion.ToDotsAnimationCurve(_currentSettings.globalSettings.data.meteoriteSpellData.meteoriteFlyCameraShakeCurve);
            // конец
        }
        
        private void PreloadCutscenes()
        {
            var mission = _currentSettings.missionConfiguration;

            // Only campaign and tutorial missions preload anything.
            if (mission.type != MissionConfiguration.MissionType.Campaign && mission.type !=  MissionConfiguration.MissionType.Tutorial) return;

            if (mission.type == MissionConfiguration.MissionType.Tutorial)
            {
                // Tutorials load every configured tutorial clip and skip the mission-specific and
                // difficulty cutscenes below.
                for (int i = 0; i < _currentSettings.globalSettings.data.uiSettings.tutorialClipsReference.Length; i++)
                {
                    var tutorialVideo = _currentSettings.globalSettings.data.uiSettings.tutorialClipsReference[i];
                    _cutScenesHandles.Add(tutorialVideo.LoadAssetAsync<VideoClip>());
                }
                
                return;
            }

            var innerMissionEventsData = _currentSettings.globalSettings.data.innerMissionEventsSettings;
            // Campaign cutscenes are chosen by mission id; an id that matches no case loads only
            // the difficulty cutscene config below.
            switch (mission.missionId)
            {
                case 0:
                    // LoadAsyncSafe appends the handles of the loads it starts to the shared list,
                    // which Finished then waits on.
                    innerMissionEventsData.mission0ChangeMissionBranchCutsceneStart.LoadAsyncSafe(_cutScenesHandles);
                    if (innerMissionEventsData.mission0ChangeMissionBranchData.cutScenesDefinition != null)
                        innerMissionEventsData.mission0ChangeMissionBranchData.cutScenesDefinition.LoadAsyncSafe(_cutScenesHandles);
                    break;
                case 1:
                    if (innerMissionEventsData.mission1ChangeMissionBranchData.cutScenesDefinition != null)
                        innerMissionEventsData.mission1ChangeMissionBranchData.cutScenesDefinition.LoadAsyncSafe(_cutScenesHandles);
                    break;
                case -726675576:
                    _cutScenesHandles.Add(innerMissionEventsData.customTutorialVideos[0].LoadAssetAsync<VideoClip>());
                    _cutScenesHandles.Add(innerMissionEventsData.customTutorialVideos[1].LoadAssetAsync<VideoClip>());
                    break;
                case 2012536894:
                    _cutScenesHandles.Add(innerMissionEventsData.customTutorialVideos[0].LoadAssetAsync<VideoClip>());
                    _cutScenesHandles.Add(innerMissionEventsData.customTutorialVideos[1].LoadAssetAsync<VideoClip>());
                    break;
                case -2001413388:
                    innerMissionEventsData.mission3ChangeMissionBranchCutsceneStart.LoadAsyncSafe(_cutScenesHandles);
                    if (innerMissionEventsData.mission3ChangeMissionBranchData.cutScenesDefinition != null)
                        innerMissionEventsData.mission3ChangeMissionBranchData.cutScenesDefinition.LoadAsyncSafe(_cutScenesHandles);
                    break;
                case -1686517888:
                    innerMissionEventsData.mission3aChangeMissionBranchCutsceneStart.LoadAsyncSafe(_cutScenesHandles);
                    if (innerMissionEventsData.mission3aChangeMissionBranchData.cutScenesDefinition != null)
                        innerMissionEventsData.mission3aChangeMissionBranchData.cutScenesDefinition.LoadAsyncSafe(_cutScenesHandles);

                    break;
                case -226492927:
                    innerMissionEventsData.mission5ChangeMissionBranchCutsceneStart.LoadAsyncSafe(_cutScenesHandles);
                    if (innerMissionEventsData.mission5ChangeMissionBranchData.cutScenesDefinition != null)
                        innerMissionEventsData.mission5ChangeMissionBranchData.cutScenesDefinition.LoadAsyncSafe(_cutScenesHandles);
                    break;
                case 1328922842:
                    innerMissionEventsData.mission5aChangeMissionBranchCutsceneStart.LoadAsyncSafe(_cutScenesHandles);
                    if (innerMissionEventsData.mission5aChangeMissionBranchData.cutScenesDefinition != null)
                        innerMissionEventsData.mission5aChangeMissionBranchData.cutScenesDefinition.LoadAsyncSafe(_cutScenesHandles);
                    break;
                case -440476210:
                    innerMissionEventsData.mission5bChangeMissionBranchCutsceneStart.LoadAsyncSafe(_cutScenesHandles);
                    if (innerMissionEventsData.mission5bChangeMissionBranchData.cutScenesDefinition != null)
                        innerMissionEventsData.mission5bChangeMissionBranchData.cutScenesDefinition.LoadAsyncSafe(_cutScenesHandles);
                    
                    break;
                case -265554580:
                    innerMissionEventsData.mission7xAltewrnativeCutscene.LoadAsyncSafe(_cutScenesHandles);
                    break;
                
                case 891890970:
                    innerMissionEventsData.mission10RightCutscene.LoadAsyncSafe(_cutScenesHandles);
                    _cutScenesHandles.Add(innerMissionEventsData.Mission10CustomСhoiceVideoClipReference.LoadAssetAsync<VideoClip>());
                    break;
                case -18442317:
                    innerMissionEventsData.mission10aRightCutscene.LoadAsyncSafe(_cutScenesHandles);
                    _cutScenesHandles.Add(innerMissionEventsData.Mission10aCustomСhoiceVideoClipReference.LoadAssetAsync<VideoClip>());
                    
                    break;
            };
            
            // For campaign missions, the difficulty configuration's cutscene config is loaded
            // whenever it is set.
            var cutSceneDefenition = _currentSettings.missionDifficultyConfiguration.cutScenesConfig;
            if (cutSceneDefenition != null)
                cutSceneDefenition.LoadAsyncSafe(_cutScenesHandles);
        }

        /// <summary>
        /// Both methods are called every time, and each returns early for the mode it does not
        /// handle.
        /// </summary>
        private void StartGeneration()
        {
            StartNewGameGeneration();
            StartLoadGameGeneration();
        }

        private void StartNewGameGeneration()
        {
            if (!_currentSettings.isNewGame)
                return;

            var generator = new MapGenerator();
            // Start launches the generation; its callback enqueues the player and enemy maps,
            // which ProcessNewGameGeneration sees on a later frame.
            generator.GenerateMapAsync((result, globalMapEnemy) => 
            {
                _mapGenerationHandler.Enqueue((result, globalMapEnemy));
            }, _currentSettings.missionDifficultyConfiguration).Start();
        }

        private void StartLoadGameGeneration()
        {
            if (_currentSettings.isNewGame)
                return;
        }

        /// <summary>
        /// Moves on to instantiation only when both checks pass. For a loaded game both are true at
        /// once, so generation costs one frame.
        /// </summary>
        private void ProcessGeneration()
        {
            if(ProcessNewGameGeneration() && ProcessLoadGameGeneration())
                _worldLoadState = WorldLoadState.InstantiationStart;
        }

        private bool ProcessNewGameGeneration()
        {
            // True either when this is not a new game or once the generator's result has been
            // enqueued.
            return !_currentSettings.isNewGame || _mapGenerationHandler.Count > 0;
        }
        
        private bool ProcessLoadGameGeneration()
        {
            if (!_currentSettings.isNewGame)
                return true;

            return true;
        }

        private void StartInstantiation()
        {
            StartNewGameInstantiation();
            StartLoadInstantiation();
        }

        private void StartNewGameInstantiation()
        {
            if (!_currentSettings.isNewGame)
                return;

            // Dequeue cannot find the queue empty here, because this state is reached only after
            // ProcessNewGameGeneration saw a Count above zero.
            var mapPair = _mapGenerationHandler.Dequeue();
            _globalMap = mapPair.globalMap;
            _globalMapEnemy = mapPair.globalMapEnemy;
            
            EnvironmentSpawner.StartSpawnCalculationAsync(EntityManager
                , _currentSettings
                , _globalMap
                , _prefabsMap
                , false
                , false
                , prefabsSpawnResult =>
                {
                    // The spawn result is queued for the InstantiationProcessing state to pick up
                    // on a later frame.
                    _prefabsSpawnHandler.Enqueue(prefabsSpawnResult);
                });
        }
    }
}
