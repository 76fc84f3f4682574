/*
 * Loads the game's startup data through Addressables, hands it to the ECS world, and keeps a few
 * per-frame services running. Awake redirects the asset bundle cache, then BeginDataInitialization
 * starts one asynchronous load for each prefab batch, the common configuration, each audio bank
 * and each localization table. Every successful completion callback adds its data to a shared
 * prefab map, settings object or UI data map and then calls FinalizeDataInitialization. That
 * method counts completions; once the count reaches the expected total, it creates the singleton
 * entities, publishes the settings to GameState, optionally updates saves, and finally converts
 * the collected prefabs to entities. Update feeds an unscaled time vector to shaders and drains
 * the queue of main-thread jobs that the save-update callbacks post through AddMainThreadJob.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Components;
using Components.SingletonComponents;
using FMODUnity;
using ScriptableObjectDefinitions;
using UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Utility;
using Options;
using DG.Tweening;
using Systems.GameStateSystems;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using Unity.Mathematics;
using Unity.Entities;
using System.IO;
using Unity.Services.Analytics;
using Unity.Services.Core;

namespace DataProcessors
{
    public class DataHub : MonoBehaviour
    {

        #region public variables

        public GameObject watermarkPrefab;
        /// <summary>
        /// Addressable PrefabsBatch assets. Each is loaded once in BeginDataInitialization, and its
        /// prefabs are added to the shared prefab-to-id map and the UI data map.
        /// </summary>
        [SerializeField] public AssetReference environmentsDataBatch;
        [SerializeField] public AssetReference unitsDataBatch;
        [SerializeField] public AssetReference citizensDataBatch;
        [SerializeField] public AssetReference buildingsDataBatch;
        [SerializeField] public AssetReference resourcesDataBatch;
        [SerializeField] public AssetReference effectsDataBatch;
        [SerializeField] public AssetReference projectilesDataBatch;

        #endregion

        #region private variables

        /// <summary>
        /// Loaded as a CommonConfigurationDefinition and stored on the shared
        /// DefaultSettingsSingleton. It is one of the eight fixed loads.
        /// </summary>
        [SerializeField] private AssetReference commonConfigurationDefinition;
        /// <summary>
        /// Each entry adds one load to _totalLoadersCount and one handle to _handles.
        /// </summary>
        [SerializeField] private List<AssetReference> FMODBanks;
        [SerializeField] private List<LocalizedStringTable> localizationStringTables;

        /// <summary>
        /// Number of successful completions required before FinalizeDataInitialization proceeds:
        /// seven prefab batches and one configuration, plus one per audio bank and one per string
        /// table.
        /// </summary>
        int _totalLoadersCount;
        /// <summary>
        /// Incremented by every successful load callback; a failed load never increments it.
        /// </summary>
        int _totalLoaded;
        /// <summary>
        /// Actions posted from callbacks that must run on the main thread. Update empties this
        /// queue every frame.
        /// </summary>
        Queue<Action> mainThreadJobs = new Queue<Action>();

        /// <summary>
        /// All load handles, used for the progress fraction, for completion polling in Update and
        /// for release in OnDestroy.
        /// </summary>
        List<AsyncOperationHandle> _handles;
        /// <summary>
        /// Set once every handle reports done; after that, Update skips the polling loop.
        /// </summary>
        bool _handlesLoaded;
        /// <summary>
        /// Accumulated with unscaled delta time, so the shader clock keeps advancing even when
        /// Time.timeScale is zero.
        /// </summary>
        float _unscaledShaderTime;
        private static readonly int TimeUnscaled = Shader.PropertyToID("_TimeUnscaled");


        #endregion

        #region public methods

        #endregion

        #region private methods

        // Invoked when the component awakes
        private void Awake()
        {
            // The cache is redirected before BeginDataInitialization starts any load. If the new
            // cache is valid, bundles downloaded by those loads are written to it.
            AddCacheAtPath(Path.Combine(Application.dataPath, "BundlesCache"));
            // Set before the loads start, because AddMainThreadJob drops any job posted while
            // instance is null.
            instance = this;
            // Raises DOTween's pool capacity to 500 tweeners and 50 sequences.
            DOTween.SetTweensCapacity(500, 50);
            BeginDataInitialization();
            // Keeps the object alive across scene loads, so the main-thread queue, shader time and
            // load handles persist until OnDestroy.
            DontDestroyOnLoad(gameObject);

            DNOLogger.Log("Game Version: " + Application.version);
            DNOLogger.Log("Compute shader size:" + SystemInfo.maxComputeWorkGroupSize + ", x:" +
                          SystemInfo.maxComputeWorkGroupSizeX + ", y:" + SystemInfo.maxComputeWorkGroupSizeY + ", z:" +
                          SystemInfo.maxComputeWorkGroupSizeZ);
        }

        /// <Summary>
        /// Used to reset static data on subsystem registration
        /// </Summary>        
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private void ReloadStaticData()
        {
            mainThreadJobs = new Queue<Action>();
            instance = null;
        }

        /// <Summary>
        /// Queues a job that is run on the main thread in the next Update
        /// </Summary>        
        internal static void AddMainThreadJob(Action newJob)
        {
            // A job posted with no live DataHub or no queue is silently dropped and never runs.
            if (instance != null && instance.mainThreadJobs != null)
            {
                instance.mainThreadJobs.Enqueue(newJob);
            }
        }

        /// <summary>
        /// Analytics collection starts only after Unity Services initialization completes, which
        /// may be several frames after Awake began the data loads.
        /// </summary>
        async void Start()
        {
            //Init unity serices
            await UnityServices.InitializeAsync();
            //Start analytics service
            AnalyticsService.Instance.StartDataCollection();
        }

        /// <summary>
        /// Clears whatever cache is at index 0, makes sure the target directory exists, and
        /// registers that directory as a cache. Writing switches to the new cache only when Unity
        /// reports it valid; otherwise writes stay on the previous cache, which has just been
        /// emptied.
        /// </summary>
        private void AddCacheAtPath(string path)
        {
            // Get current and clear! //
            var currentCache = Caching.GetCacheAt(0);
            DNOLogger.Log("Old cache path to clean: " + currentCache.path);
            currentCache.ClearCache();
            
            // Create cache directory if missing //
            if (!Directory.Exists(path))
            {
                DNOLogger.Log("Create new cache location: " + path);
                Directory.CreateDirectory(path);
            }

            // Add cache at path //
            DNOLogger.Log("Create cache...");
            var newCache = Caching.AddCache(path);
            if (newCache.valid)
            {
                DNOLogger.Log("Create valid, apply new location: " + path);
                Caching.currentCacheForWriting = newCache;
            }
        }

        void OnDestroy()
        {
            ReleaseHandles();
        }

        private void Update()
        {
            _unscaledShaderTime += Time.unscaledDeltaTime;
            // Packs elapsed time at four rates for shaders. After 10 seconds the vector is (0.5,
            // 10, 20, 30).
            var scaledTime = new Vector4(_unscaledShaderTime / 20f, _unscaledShaderTime, _unscaledShaderTime * 2f,
                _unscaledShaderTime * 3f);
            Shader.SetGlobalVector(TimeUnscaled, scaledTime);
            
            // The loop runs until the queue is empty, so a job that enqueues another job has it
            // executed in the same frame.
            while (mainThreadJobs != null && mainThreadJobs.Count > 0)
            {
                mainThreadJobs.Dequeue().Invoke();
            }

            // Polling is skipped once all handles have finished, and also before any load has been
            // registered.
            if (_handlesLoaded || _handles == null || _handles.Count <= 0)
                return;

            var progress = 0f;
            var completed = true;

            foreach (var handle in _handles)
            {
                // A handle counts as finished when it is done or no longer valid. Only valid,
                // unfinished handles contribute partial progress.
                if (handle.IsValid() && !handle.IsDone)
                {
                    progress += handle.PercentComplete;
                    completed = false;
                }
                else
                    progress++;
            }

            // Any unfinished handle postpones the completion flag to a later frame.
            if (!completed)
                return;

            DNOLogger.Log("All handles load completed!");
            _handlesLoaded = true;
        }

        void BeginDataInitialization()
        {
            DNOLogger.Log("Start data load!");
            LoadingProgressBar.ShowHintImmediately("Start assets loading");
            LocalizationStrings.Init();
            // A failure in audio runtime initialization is only logged, and the asset loads below
            // still start.
            try
            {
                RuntimeManager.OuterInit();
            }
            catch (Exception exception)
            {
                Debug.LogError(exception.Message);
            }

            // Must equal the number of callbacks that can reach FinalizeDataInitialization. Seven
            // prefab batches plus the configuration give 8; with 3 banks and 2 tables the total is
            // 13, which also matches the final size of _handles.
            _totalLoadersCount = 8 + FMODBanks.Count + localizationStringTables.Count;
            _handles = new List<AsyncOperationHandle>();

            // Shared by every load callback. Item1 maps each prefab to its id for entity
            // conversion, and Item2 collects the settings that become the DefaultSettingsSingleton
            // entity.
            var dataTuple = new Tuple<Dictionary<GameObject, int>, DefaultSettingsSingleton>(
                new Dictionary<GameObject, int>(),
                new DefaultSettingsSingleton());
            // Collects the name, description and icon for each prefab id, plus map indicators. The
            // prefab batch callbacks fill it, and it is published as a singleton entity at the
            // end.
            var objectUIDataSingleton = new ObjectsUIDataMapSingleton
            {
                ObjectsUIDataMap = new Dictionary<int, ObjectUiData>(),
                MapIndicators = new Dictionary<int, MapIndicatorData>()
            };

            var environmentsHandle = environmentsDataBatch.LoadAssetAsync<PrefabsBatch>();
            LoadingProgressBar.ShowHintImmediately("Start load environments assets");
            _handles.Add(environmentsHandle);
            // Callbacks may arrive in any order. Each one adds only its own share of data and
            // calls FinalizeDataInitialization, which acts only on the last completion.
            environmentsHandle.Completed += (handle) =>
                OnObjectDefinitionsLoaded(handle, dataTuple, objectUIDataSingleton);

            var unitsHandle = unitsDataBatch.LoadAssetAsync<PrefabsBatch>();
            LoadingProgressBar.ShowHintImmediately("Start load units assets");
            _handles.Add(unitsHandle);
            unitsHandle.Completed += (handle) => OnObjectDefinitionsLoaded(handle, dataTuple, objectUIDataSingleton);

            var citizensHandle = citizensDataBatch.LoadAssetAsync<PrefabsBatch>();
            LoadingProgressBar.ShowHintImmediately("Start load citizens assets");
            _handles.Add(citizensHandle);
            citizensHandle.Completed += (handle) =>
                OnObjectDefinitionsLoaded(handle, dataTuple, objectUIDataSingleton);

            var resourcesHandle = resourcesDataBatch.LoadAssetAsync<PrefabsBatch>();
            LoadingProgressBar.ShowHintImmediately("Start load resources assets");
            _handles.Add(resourcesHandle);
            resourcesHandle.Completed += (handle) =>
                OnObjectDefinitionsLoaded(handle, dataTuple, objectUIDataSingleton);

            var buildingHandle = buildingsDataBatch.LoadAssetAsync<PrefabsBatch>();
            LoadingProgressBar.ShowHintImmediately("Start load buildings assets");
            _handles.Add(buildingHandle);
            buildingHandle.Completed += (handle) =>
                OnObjectDefinitionsLoaded(handle, dataTuple, objectUIDataSingleton);

            var effectsHandle = effectsDataBatch.LoadAssetAsync<PrefabsBatch>();
            LoadingProgressBar.ShowHintImmediately("Start load effects assets");
            _handles.Add(effectsHandle);
            effectsHandle.Completed += (handle) =>
                OnObjectDefinitionsLoaded(handle, dataTuple, objectUIDataSingleton);

            var projectilesHandle = projectilesDataBatch.LoadAssetAsync<PrefabsBatch>();
            LoadingProgressBar.ShowHintImmediately("Start load projectiles assets");
            _handles.Add(projectilesHandle);
            projectilesHandle.Completed += (handle) =>
                OnObjectDefinitionsLoaded(handle, dataTuple, objectUIDataSingleton);

            var commonConfiguration = commonConfigurationDefinition.LoadAssetAsync<CommonConfigurationDefinition>();
            LoadingProgressBar.ShowHintImmediately($"Start load settings asset {commonConfiguration.GetHashCode()}");
            _handles.Add(commonConfiguration);
            commonConfiguration.Completed += (handle) => OnSettingsLoaded(handle, dataTuple, objectUIDataSingleton);

            // The Select is lazy, so each bank load starts when the loop reaches it, and its
            // handle is registered right after.
            foreach (var fmodBank in FMODBanks.Select(objectData => RuntimeManager.LoadBankAsync(objectData, true)))
            {
                LoadingProgressBar.ShowHintImmediately($"Start load audio bank {fmodBank.GetHashCode()}");
                _handles.Add(fmodBank);
                fmodBank.Completed += (handle) => OnFMODBANKLoaded(handle, dataTuple, objectUIDataSingleton);
            }

            foreach (var stringTable in localizationStringTables.Select(stringTable => stringTable.GetTableAsync()))
            {
                LoadingProgressBar.ShowHintImmediately(
                    $"Start load localization asset {stringTable.GetHashCode()}");
                _handles.Add(stringTable);
                stringTable.Completed += (handle) => OnLocalizationLoaded(handle, dataTuple, objectUIDataSingleton);
            }
        }

        void OnLocalizationLoaded(AsyncOperationHandle<StringTable> tableHandle,
            Tuple<Dictionary<GameObject, int>, DefaultSettingsSingleton> dataTuple,
            ObjectsUIDataMapSingleton objectUIDataSingleton)
        {
            // On failure the error is shown and FinalizeDataInitialization is not called. The
            // completion count then stays below _totalLoadersCount, and the final initialization
            // never runs.
            if (tableHandle.Status != AsyncOperationStatus.Succeeded)
            {
                DNOLogger.Log($"OnLocalizationLoaded: {tableHandle.Status} {tableHandle.OperationException}");
                LoadingProgressBar.ShowHintImmediately("<color=#BE756C>Error. Failed to load localization.</color>");

                return;
            }

            LoadingProgressBar.ShowHintImmediately($"Loaded localization {tableHandle.Result.GetInstanceID()}");

            var tableName = tableHandle.Result.TableCollectionName;

            // Stored under its collection name; a later table with the same name replaces the
            // earlier entry.
            LocalizationStrings.currentTables[tableName] = tableHandle.Result;

            FinalizeDataInitialization(dataTuple, objectUIDataSingleton);
        }

        void OnSettingsLoaded(AsyncOperationHandle<CommonConfigurationDefinition> definitionHandle,
            Tuple<Dictionary<GameObject, int>, DefaultSettingsSingleton> dataTuple,
            ObjectsUIDataMapSingleton objectUIDataSingleton)
        {
            if (definitionHandle.Status != AsyncOperationStatus.Succeeded)
            {
                DNOLogger.Log($"OnSettingsLoaded: {definitionHandle.Status} {definitionHandle.OperationException}");
                LoadingProgressBar.ShowHintImmediately("<color=#BE756C>Error. Failed to load settings.</color>");

                return;
            }

            LoadingProgressBar.ShowHintImmediately($"Loaded setting {definitionHandle.Result.GetInstanceID()}");

            // Profiles, Options and the Twitch indicators read this configuration later. They run
            // only after it is set, because this load is one of the counted completions.
            dataTuple.Item2.сommonConfiguration = definitionHandle.Result;
            
            FinalizeDataInitialization(dataTuple, objectUIDataSingleton);
        }

        /// <summary>
        /// Registers a prefab's map indicator, keyed by the hash of its indicator data. Prefabs
        /// without a MapIndicatorProxy or without a sprite are skipped, and TryAdd keeps the first
        /// entry when two indicators share a hash.
        /// </summary>
        private void ProcessMapIndicators(GameObject prefab, ObjectsUIDataMapSingleton objectUIDataSingleton)
        {
            var mapIndicator = prefab.GetComponent<MapIndicatorProxy>();
            if (mapIndicator == null || mapIndicator.MapIndicatorData.Sprite == null) return;
            var hash = mapIndicator.MapIndicatorData.GetHashCode();
            objectUIDataSingleton.MapIndicators.TryAdd(hash, mapIndicator.MapIndicatorData);
        }

        void OnFMODBANKLoaded(AsyncOperationHandle<TextAsset> bankHandle,
            Tuple<Dictionary<GameObject, int>, DefaultSettingsSingleton> dataTuple,
            ObjectsUIDataMapSingleton objectUIDataSingleton)
        {
            if (bankHandle.Status != AsyncOperationStatus.Succeeded)
            {
                DNOLogger.Log($"OnFMODBANKLoaded: {bankHandle.Status} {bankHandle.OperationException}");
                LoadingProgressBar.ShowHintImmediately("<color=#BE756C>Error. Failed to load audio bank.</color>");

                return;
            }

            // The loaded bank content is not used here; a successful bank load only counts toward
            // completion.
            LoadingProgressBar.ShowHintImmediately($"Loaded audio bank {bankHandle.Result.GetInstanceID()}");

            FinalizeDataInitialization(dataTuple, objectUIDataSingleton);
        }

        void OnObjectDefinitionsLoaded(AsyncOperationHandle<PrefabsBatch> batchHandle,
            Tuple<Dictionary<GameObject, int>, DefaultSettingsSingleton> dataTuple,
            ObjectsUIDataMapSingleton objectUIDataSingleton)
        {
            if (batchHandle.Status != AsyncOperationStatus.Succeeded)
            {
                DNOLogger.Log($"OnObjectDefinitionsLoaded: {batchHandle.Status} {batchHandle.OperationException}");
                LoadingProgressBar.ShowHintImmediately("<color=#BE756C>Error. Failed to load definitions.</color>");

                return;
            }

            LoadingProgressBar.ShowHintImmediately("Loaded assets");

            // Every prefab in the batch is registered in both maps. Dictionary.Add throws if the
            // same prefab object or prefab id already came from this or another batch, and the
            // FinalizeDataInitialization call below is then never reached.
            for (var count = 0; count < batchHandle.Result.prefabs.Count; count++)
            {
                var objectBaseDefinition = batchHandle.Result.prefabs[count];
                dataTuple.Item1.Add(objectBaseDefinition.prefabRef, objectBaseDefinition.prefabId);
                ProcessMapIndicators(objectBaseDefinition.prefabRef, objectUIDataSingleton);
                objectUIDataSingleton.ObjectsUIDataMap.Add(objectBaseDefinition.prefabId, new ObjectUiData
                {
                    Description = objectBaseDefinition.description,
                    Icon = objectBaseDefinition.iconRef,
                    Name = objectBaseDefinition.friendlyName
                });
            }

            FinalizeDataInitialization(dataTuple, objectUIDataSingleton);
        }

        void FinalizeDataInitialization(Tuple<Dictionary<GameObject, int>, DefaultSettingsSingleton> dataTuple,
            ObjectsUIDataMapSingleton objectUIDataSingleton)
        {
            _totalLoaded++;
            // Progress covers 0 to 0.7 while loading. With 11 handles and 4 completions it is 0.7
            // × 4 / 11 ≈ 0.25; the remaining 0.3 is reserved for the save update.
            LoadingProgressBar.ChangeProgress(math.lerp(0f, 0.7f, (float)_totalLoaded / _handles.Count));

            // Only the call that brings the count to exactly _totalLoadersCount continues; every
            // earlier call returns here.
            if (_totalLoaded != _totalLoadersCount)
                return;

            LoadingProgressBar.ShowHintImmediately("Loading finished, start initialization...");
            DNOLogger.Log("Begin final data initialization!");

            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            {
                // Publishes the UI data map, built from the dictionaries collected during loading,
                // as a singleton entity.
                var objectsUIDataMape = entityManager.CreateEntity(typeof(ObjectsUIDataMapSingleton));
                entityManager.SetComponentData(objectsUIDataMape, objectUIDataSingleton);
            }

            // GetSingletonEntity requires exactly one entity matching the AudioManager query;
            // AudioDataSingleton is attached to that entity.
            var audioSourceEntity = entityManager.GetOrCacheQuery(typeof(Audio.AudioManager)).GetSingletonEntity();
            entityManager.AddComponentData(audioSourceEntity, new AudioDataSingleton());

            var defaultSettingsEntity = entityManager.CreateEntity(typeof(DefaultSettingsSingleton));
            // A fresh MainSettingsDefinition instance is assigned before the settings are stored
            // on the entity and in GameState.
            dataTuple.Item2.сommonConfiguration.currentMainSettings = ScriptableObject.CreateInstance<MainSettingsDefinition>();

            entityManager.SetComponentData(defaultSettingsEntity, dataTuple.Item2);
            GameState.DefaultSettings = dataTuple.Item2;
            GameState.ObjectsUIDataMap = objectUIDataSingleton.ObjectsUIDataMap;
            
            // The two global minimap indicators join the same map as the prefab indicators. They
            // are skipped when their sprite is missing and are keyed by hash, as in
            // ProcessMapIndicators.
            var globalTwitchSettings = dataTuple.Item2.сommonConfiguration.globalSettings.data.globalTwitchSettings;
            if (globalTwitchSettings.crabMinimapIndicator.Sprite != null)
            {
                var hash = globalTwitchSettings.crabMinimapIndicator.GetHashCode();
                objectUIDataSingleton.MapIndicators.TryAdd(hash, globalTwitchSettings.crabMinimapIndicator);
            }
            if (globalTwitchSettings.raidMinimapIndicator.Sprite != null)
            {
                var hash = globalTwitchSettings.raidMinimapIndicator.GetHashCode();
                objectUIDataSingleton.MapIndicators.TryAdd(hash, globalTwitchSettings.raidMinimapIndicator);
            }
            
            // When Profiles.Init returns true, saves are updated first, and conversion waits for
            // the completion callback. Both callbacks are routed through AddMainThreadJob, so they
            // run in Update on the main thread. Otherwise conversion runs immediately inside this
            // load callback.
            if (Profiles.Init(dataTuple.Item2.сommonConfiguration))
                Profiles.ProcessUpdateSaves(true, () =>
                {
                    AddMainThreadJob(() => { DoneConversion(dataTuple); });
                }, progress =>
                {
                    AddMainThreadJob(() =>
                    {
                        // Save progress from 0 to 1 maps onto the last part of the bar, from 0.7
                        // to 1. For example, progress 0.5 shows 0.85.
                        LoadingProgressBar.ChangeProgress(math.clamp(0.7f + 0.3f * progress, 0.7f, 1f));
                    });
                });
            else
                DoneConversion(dataTuple);
        }

        void DoneConversion(Tuple<Dictionary<GameObject, int>, DefaultSettingsSingleton> dataTuple)
        {
            DNOLogger.Log("End final data initialization!");
            // Options are initialized from the configuration before the prefabs are handed to
            // conversion. The bar is set to 1 only after that.
            Options.Options.Instance.Init(dataTuple.Item2.сommonConfiguration);

            ConvertDefaultData(dataTuple.Item1);

            LoadingProgressBar.ChangeProgress(1f);
        }

        void ReleaseHandles()
        {
            if (_handles == null)
                return;

            foreach (var handle in _handles.Where(handle => handle.IsValid()))
                Addressables.Release(handle);

            // Clearing the list makes a repeated call do nothing and makes Update's polling return
            // early.
            _handles = null;
        }

        void ConvertDefaultData(Dictionary<GameObject, int> objects)
        {
            // A hidden GameObject that is never saved hosts the conversion.
            // PrefabsToEntityConverter receives the prefab-to-id map first, then ConvertToEntity
            // is added in ConvertAndDestroy mode.
            var newDeactivatedGameObject = new GameObject("Converter") { hideFlags = HideFlags.HideAndDontSave };
            var prefabsConverter = newDeactivatedGameObject.AddComponent<PrefabsToEntityConverter>();
            prefabsConverter.ProcessPrefabs(objects);
            var converter = newDeactivatedGameObject.AddComponent<ConvertToEntity>();
            converter.ConversionMode = ConvertToEntity.Mode.ConvertAndDestroy;
        }

        /// <summary>
        /// Assigned in Awake; AddMainThreadJob reads it to reach the queue.
        /// </summary>
        internal static DataHub instance;

        #endregion
    }
}
