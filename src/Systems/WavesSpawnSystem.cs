/*
 * Drives enemy wave spawning each simulation update from a native waves config kept in GameState.
 * That config is built from mission settings on start, or rebuilt from a save. Each update first
 * turns one-shot trigger entities into two id sets. It then runs ProcessWavesSpawnJob on the main
 * thread, which decides which waves fire, emits UI, audio and indicator events, and instantiates
 * units through a local command buffer that is played back at once. RemapNewWaveHoldersToWave then
 * binds each new holder entity to its wave, and destroyed holders are reported to analytics,
 * removed and checked for store achievements. The trigger sets and the indicator refresh flag are
 * state shared by the system and the job.
 */
using System.Collections.Generic;
using Components;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.RawComponents.UIComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using Systems.ComponentSystemGroups;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Utility;
using Utility.NativeContainers;
using Random = Unity.Mathematics.Random;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems
{
    [UpdateAfter(typeof(GameStateUpdateHandler))]
    [UpdateInGroup(typeof(GameplayInitializationSystemsGroup))]
    public class WavesSpawnSystem : SystemBaseSimulation
    {
        public const float SafeSpawnBufferInCell = 0.5f;

        /// <summary>
        /// Wave ids requested for spawning in this update, filled from SpawnWaveTrigger entities;
        /// id 0 acts as a trigger for any wave. The job removes each id as it consumes it, and the
        /// set is cleared at the start of every update, so an id that no wave takes is dropped.
        /// </summary>
        private NativeParallelHashSet<int> _waveTriggers;
        /// <summary>
        /// Same scheme as _waveTriggers, but for SpawnWavePredictionTrigger ids. These only take
        /// effect in TriggerOnly mode, where they raise a wave's indicator without spawning it.
        /// </summary>
        private NativeParallelHashSet<int> _wavePredictionTriggers;

        /// <summary>
        /// Matches every WaveHolder entity. It is used both to bind new holders to their wave and
        /// to find holders whose wave was destroyed.
        /// </summary>
        private EntityQuery _waveHoldersQuery;

        private EntityQuery _waveTriggersQuery;
        private EntityQuery _wavePredictionTriggersQuery;

        /// <summary>
        /// When set, the next spawn pass re-emits prediction and indicator events for waves already
        /// inside their prediction window, rather than only on the frame the prediction time is
        /// crossed. It is set on creation and by UpdateIndicator, and cleared after one pass or
        /// when no config exists.
        /// </summary>
        private bool _forceIndicatorsRefresh;

        /// <summary>
        /// Returns null when no waves config exists, so Load receives null and skips rebuilding.
        /// The flag records whether a FinalWaveTrigger singleton is present, so a loaded game keeps
        /// the final-wave state.
        /// </summary>
        public WavesConfigSaved Save(NativeParallelHashMap<Entity, EntityMappingRef> mapping)
        {
            if (!GameState.WavesConfig.IsCreated)
            {
                return null;
            }

            WavesConfigSaved save = GameState.WavesConfig.Save(mapping);
            save.withFinalWaveTrigger = HasSingleton<FinalWaveTrigger>();
            return save;
        }

        public void Load(WavesConfigSaved wavesConfig, NativeParallelHashMap<int, Entity> mapping)
        {
            // The UI refresh event is queued before the null check, so the waves UI is refreshed
            // even when the save held no config.
            TriggerInitialWavesUIRefresh();

            if (wavesConfig == null)
            {
                return;
            }

            // Creating the config here makes OnStartRunning see IsCreated and skip rebuilding it
            // from mission settings.
            GameState.WavesConfig = new WavesConfigNative(wavesConfig, mapping);

            if (wavesConfig.withFinalWaveTrigger)
            {
                // Recreating this entity keeps HasSingleton<FinalWaveTrigger> true, so the flag
                // survives later saves as well.
                EntityManager.CreateEntity(typeof(FinalWaveTrigger));
            }
        }

        #region SystemBase

        protected override void OnCreateSimulation()
        {
            // The system updates only while all four singletons exist, so OnStartRunning and the
            // update read them without further checks.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
            RequireSingletonForUpdate<GlobalMapFriendlySingleton>();

            _waveHoldersQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<WaveHolder>()
                }
            });

            _waveTriggersQuery = GetEntityQuery(typeof(SpawnWaveTrigger));
            _wavePredictionTriggersQuery = GetEntityQuery(typeof(SpawnWavePredictionTrigger));

            // Persistent because the sets live as long as the system. They start with capacity 1
            // and are refilled every update by BuildWaveSpawnTriggers.
            _waveTriggers = new NativeParallelHashSet<int>(1, Allocator.Persistent);
            _wavePredictionTriggers = new NativeParallelHashSet<int>(1, Allocator.Persistent);

            // Starting true makes the first spawn pass show indicators for waves that are already
            // inside their prediction window.
            _forceIndicatorsRefresh = true;
        }

        /// <summary>
        /// Runs the same config construction as OnStartRunning on demand. It builds a config from
        /// the current settings only when none exists yet.
        /// </summary>
        public void TriggerOldSavesPatchProcess()
        {
            OnStartRunning();
        }

        protected override void OnStartRunning()
        {
            // A config created by Load is kept; the one built from settings is created only when
            // nothing was loaded.
            if (GameState.WavesConfig.IsCreated)
            {
                return;
            }

            CurrentSettingsSingleton currentSettings = this.GetSingleton<CurrentSettingsSingleton>();
            GlobalMap globalMap = this.GetContainer<GlobalMap, GlobalMapFriendlySingleton>();
            WavesConfig config = currentSettings.missionDifficultyConfiguration.wavesSettings;

            // Queued before the null check, so the waves UI is refreshed even when the difficulty
            // has no wave settings.
            TriggerInitialWavesUIRefresh();

            if (config == null)
            {
                return;
            }

            GameState.WavesConfig = new WavesConfigNative(config, globalMap, currentSettings);
        }

        private void TriggerInitialWavesUIRefresh()
        {
            // Uses the shared change buffer system rather than a local buffer, so the event entity
            // appears when that system plays back. Registering Dependency makes that playback wait
            // for jobs scheduled by this system.
            EntityCommandBuffer commandBuffer = ChangeBufferSystem.CreateCommandBuffer();
            commandBuffer.AddComponent(commandBuffer.CreateEntity(), new WavesStateUpdateEvent());
            ChangeBufferSystem.AddJobHandleForProducer(Dependency);
        }

        protected override void OnDestroy()
        {
            // The config lives in GameState but is disposed here together with the trigger sets.
            if (GameState.WavesConfig.IsCreated)
            {
                GameState.WavesConfig.Dispose();
            }

            if (_waveTriggers.IsCreated)
            {
                _waveTriggers.Dispose();
            }

            if (_wavePredictionTriggers.IsCreated)
            {
                _wavePredictionTriggers.Dispose();
            }

            _forceIndicatorsRefresh = false;
        }

        protected override void OnUpdateSimulation()
        {
            // With no config nothing can spawn. Clearing the flag stops a pending forced refresh
            // from firing later.
            if (!GameState.WavesConfig.IsCreated)
            {
                _forceIndicatorsRefresh = false;
                return;
            }

            CurrentSessionTimeSingleton sessionTimeSingleton = GetSingleton<CurrentSessionTimeSingleton>();

            // Order matters. Triggers must be collected before the spawn job consumes them, and
            // destroyed holders are handled after the remap, so holders created in this update are
            // already bound.
            BuildWaveSpawnTriggers();
            ProcessWavesSpawn(sessionTimeSingleton);
            ProcessDestroyedWaves();
        }

        private void BuildWaveSpawnTriggers()
        {
            // Clearing on every update means a trigger lives for a single pass; ids that no wave
            // consumes are lost.
            _waveTriggers.Clear();
            _wavePredictionTriggers.Clear();

            if (!_waveTriggersQuery.IsEmptyIgnoreFilter)
            {
                NativeArray<SpawnWaveTrigger> triggers = _waveTriggersQuery.ToComponentDataArray<SpawnWaveTrigger>(Allocator.Temp);

                for (int i = 0; i < triggers.Length; i++)
                {
                    // Ids go into a set, so several trigger entities for the same wave collapse
                    // into one spawn request.
                    _waveTriggers.Add(triggers[i].waveId);
                }

                triggers.Dispose();

                // The trigger entities are destroyed right after reading, which makes each one a
                // one-shot request.
                EntityManager.DestroyEntity(_waveTriggersQuery);
            }

            if (!_wavePredictionTriggersQuery.IsEmptyIgnoreFilter)
            {
                NativeArray<SpawnWavePredictionTrigger> predictionTriggers = _wavePredictionTriggersQuery.ToComponentDataArray<SpawnWavePredictionTrigger>(Allocator.Temp);

                for (int i = 0; i < predictionTriggers.Length; i++)
                {
                    _wavePredictionTriggers.Add(predictionTriggers[i].waveId);
                }

                predictionTriggers.Dispose();

                EntityManager.DestroyEntity(_wavePredictionTriggersQuery);
            }
        }

        private void ProcessWavesSpawn(CurrentSessionTimeSingleton sessionTimeSingleton)
        {
            NativeParallelHashMap<int, Entity> prefabsMap = this.GetSingleton<PrefabsMapSingleton>().prefabsMap;
            CurrentSettingsSingleton settings = this.GetSingleton<CurrentSettingsSingleton>();
            // A local buffer that is played back right after the job, so the new holder entities
            // and units exist before the remap job runs in the same update.
            EntityCommandBuffer commandBuffer = new EntityCommandBuffer(Allocator.TempJob);

            // Runs on the main thread. The job writes wave state back into GameState.WavesConfig
            // and removes consumed ids from the shared trigger sets.
            ProcessWavesSpawnJob.Run(this, GameState.WavesConfig, settings, _waveTriggers, _wavePredictionTriggers,
                                     sessionTimeSingleton.elapsedTime, sessionTimeSingleton.previousFrameElapsedTime,
                                     commandBuffer, prefabsMap, _forceIndicatorsRefresh);

            commandBuffer.Playback(EntityManager);
            commandBuffer.Dispose();

            // After playback, binds each new WaveHolder entity to its wave. Later updates can then
            // reach the holder through a real entity rather than the buffer's placeholder.
            RemapNewWaveHoldersToWave.Run(this, _waveHoldersQuery, GameState.WavesConfig);

            // The forced refresh is applied for a single pass only.
            _forceIndicatorsRefresh = false;
        }

        private void ProcessDestroyedWaves()
        {
            if (_waveHoldersQuery.IsEmptyIgnoreFilter)
            {
                return;
            }

            NativeArray<Entity> waveHolders = _waveHoldersQuery.ToEntityArray(Allocator.Temp);
            // Set whenever at least one holder reports its wave destroyed in this update; it gates
            // the achievement checks below.
            bool anyWaveFullySpawned = false;

            for (int i = 0; i < waveHolders.Length; i++)
            {
                Entity waveHolderEntity = waveHolders[i];
                WaveHolder waveHolder = EntityManager.GetComponentData<WaveHolder>(waveHolderEntity);

                if (!waveHolder.waveDestroyed)
                {
                    continue;
                }

                anyWaveFullySpawned = true;

                NativeArray<WaveNative> waves = GameState.WavesConfig.waves;
                int waveSpawnsCount = 0;
                // Linear search for the wave with this holder's id; the count stays 0 when no wave
                // matches. The lambda runs immediately on the main thread, so waveSpawnsCount can
                // be read right after.
                Job.WithCode(() =>
                {
                    for (int j = 0; j < waves.Length; j++)
                    {
                        WaveNative wave = waves[j];
                        if (wave.waveId != waveHolder.waveId)
                        {
                            continue;
                        }

                        waveSpawnsCount = wave.waveDynamicData.spawnsCount;
                        return;
                    }
                }).Run();

                // Reports the destroyed wave to Unity Analytics with the mission, the difficulty,
                // the wave id and how many times that wave has spawned.
                Unity.Services.Analytics.AnalyticsService.Instance.CustomData("wave_destroyed", new Dictionary<string, object>()
                { 
                    { "mission_id", GameState.Settings.missionConfiguration.missionId }, 
                    { "difficulty_id", GameState.Settings.difficultyIndex }, 
                    { "wave_id", waveHolder.waveId }, 
                    { "wave_spawn_count", waveSpawnsCount } 
                });

                // Destroying the holder here means each destroyed wave is reported once.
                EntityManager.DestroyEntity(waveHolderEntity);
            }

            // Achievements are checked only when a holder was destroyed in this update and the
            // store integration reports itself ready.
            if (!anyWaveFullySpawned || !Door407.Integrations.Runtime.StoreAPI.IntegrationEnabledAndReady)
            {
                return;
            }

            CurrentSettingsSingleton missionConfig = this.GetSingleton<CurrentSettingsSingleton>();

            // The achievement keyed by this string is unlocked only when the mission allows
            // achievements and it is not already unlocked.
            if (missionConfig.missionConfiguration.AchievementsAllowed &&
                !Door407.Integrations.Runtime.StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_FIRST_WAVE"))
            {
                Door407.Integrations.Runtime.StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_FIRST_WAVE");
            }

            // The wave-count achievements below apply only to Endless missions.
            if (missionConfig.missionConfiguration.type != MissionConfiguration.MissionType.Endless)
            {
                return;
            }

            bool achievementUnlocked10Waves = Door407.Integrations.Runtime.StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_10_WAVES");
            bool achievementUnlocked15Waves = Door407.Integrations.Runtime.StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_15_WAVES");
            bool achievementUnlocked20Waves = Door407.Integrations.Runtime.StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_20_WAVES");

            // When all three count achievements are already unlocked, the method returns early and
            // skips counting waves.
            if (achievementUnlocked10Waves && achievementUnlocked15Waves && achievementUnlocked20Waves)
            {
                return;
            }

            // Each threshold is checked on its own, so a count of 20 unlocks all three
            // still-locked achievements in one update.
            int spawnedWavesCount = SpawnedWavesCountForAchievement();

            if (!achievementUnlocked10Waves && spawnedWavesCount >= 10)
            {
                Door407.Integrations.Runtime.StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_10_WAVES");
            }

            if (!achievementUnlocked15Waves && spawnedWavesCount >= 15)
            {
                Door407.Integrations.Runtime.StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_15_WAVES");
            }

            if (!achievementUnlocked20Waves && spawnedWavesCount >= 20)
            {
                Door407.Integrations.Runtime.StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_20_WAVES");
            }
        }

        /// <summary>
        /// Sums the spawn counts of every wave that is not Minor. Example: a Major wave spawned 6
        /// times, another non-Minor wave spawned 5 times and a Minor wave spawned 10 times give 11,
        /// which passes the 10 threshold only.
        /// </summary>
        private int SpawnedWavesCountForAchievement()
        {
            int waveSpawnCount = 0;

            for (int i = 0; i < GameState.WavesConfig.waves.Length; i++)
            {
                WaveNative waveNative = GameState.WavesConfig.waves[i];

                if (waveNative.waveType == WaveType.Minor)
                {
                    continue;
                }

                waveSpawnCount += waveNative.waveDynamicData.spawnsCount;
            }

            return waveSpawnCount;
        }

        #endregion

        #region Indicator

        /// <summary>
        /// Requests a forced indicator refresh on the next spawn pass.
        /// </summary>
        public void UpdateIndicator()
        {
            _forceIndicatorsRefresh = true;
        }

        #endregion

        #region ProcessWavesSpawnJob

        /// <summary>
        /// Runs the per-frame wave logic over every wave in config order. It decides spawns from
        /// timers and triggers, emits UI, audio and indicator event entities, and instantiates
        /// units through the command buffer; only holder updates are written directly. Each wave is
        /// copied out of the native array, changed by ref through the helpers and written back.
        /// </summary>
        [BurstCompile]
        public struct ProcessWavesSpawnJob : IJob
        {
            /// <summary>
            /// Wave sides are single bits from 1 &lt;&lt; 1 to 1 &lt;&lt; 4, that is the values 2,
            /// 4, 8 and 16. These shifts bound both the random side choice and the fallback side
            /// choice.
            /// </summary>
            private const int FirstSideShift = 1;
            private const int LastSideShift = 4;

            [ReadOnly]
            private ComponentDataFromEntity<HealthBase> _healthBaseDataRO;

            [ReadOnly]
            private NativeParallelHashMap<int, Entity> _prefabsMap;

            /// <summary>
            /// Shared with the system. The job removes each id it consumes, so an id reaches at
            /// most one wave.
            /// </summary>
            private NativeParallelHashSet<int> _waveTriggers;
            private NativeParallelHashSet<int> _wavePredictionTriggers;

            /// <summary>
            /// Writable lookup used to mark an existing holder fully spawned when its last element
            /// spawns on a later frame.
            /// </summary>
            private ComponentDataFromEntity<WaveHolder> _waveHolderDataRW;

            private WavesConfigNative _wavesConfigNative;
            private float _dayLength;
            /// <summary>
            /// Cell size in world units, used to place units along a spawn front; half a cell is
            /// the spacing between units.
            /// </summary>
            private int _cellSize;
            private float _cellSizeHalf;

            /// <summary>
            /// Each update's spawn window is (previous elapsed time, elapsed time]; see
            /// ShouldSpawn.
            /// </summary>
            private float _elapsedTime;
            private float _previousFrameElapsedTime;
            /// <summary>
            /// Health power multiplier from global settings, used when a wave sets no positive
            /// multiplier of its own.
            /// </summary>
            private float _healthPowerMultiplierDefaultValue;
            private bool _forceIndicatorsRefresh;

            private EntityCommandBuffer _commandBuffer;
            private ThreadRandom _random;

            public static void Run(SystemBase system, WavesConfigNative wavesConfigNative, CurrentSettingsSingleton settings,
                                   NativeParallelHashSet<int> waveTriggers, NativeParallelHashSet<int> wavePredictionTriggers,
                                   float elapsedTime, float previousFrameElapsedTime, EntityCommandBuffer commandBuffer,
                                   NativeParallelHashMap<int, Entity> prefabsMap, bool forceIndicatorsRefresh)
            {
                float dayLength = settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength;
                int cellSize = settings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize;

                ProcessWavesSpawnJob job = new ProcessWavesSpawnJob
                {
                    _healthBaseDataRO = system.GetComponentDataFromEntity<HealthBase>(true),
                    _prefabsMap = prefabsMap,
                    _waveTriggers = waveTriggers,
                    _wavePredictionTriggers = wavePredictionTriggers,
                    _waveHolderDataRW = system.GetComponentDataFromEntity<WaveHolder>(false),
                    _wavesConfigNative = wavesConfigNative,
                    _dayLength = dayLength,
                    _cellSize = cellSize,
                    _cellSizeHalf = cellSize / 2f,
                    _elapsedTime = elapsedTime,
                    _healthPowerMultiplierDefaultValue = settings.globalSettings.data.wavesHealthPowerMultiplier,
                    _previousFrameElapsedTime = previousFrameElapsedTime,
                    _forceIndicatorsRefresh = forceIndicatorsRefresh,
                    _commandBuffer = commandBuffer,
                    _random = system.GetSingleton<ThreadRandomSingleton>().Random
                };

                // Runs synchronously on the calling thread.
                job.Run();
            }

            public void Execute()
            {
                // Every helper draws from this one reference, so they share a single random
                // sequence within the pass.
                ref Random random = ref _random.GetRandomRef();

                NativeArray<WaveNative> wavesNative = _wavesConfigNative.waves;
                for (int i = 0; i < wavesNative.Length; i++)
                {
                    // NativeArray returns copies, so the wave is written back after processing;
                    // without that, every state change would be lost.
                    WaveNative wave = wavesNative[i];
                    ProcessWave(ref wave, ref random);
                    wavesNative[i] = wave;
                }
            }

            /// <summary>
            /// Steps run in this order: decide and prepare the spawn, process components and
            /// sub-waves, create or update the holder, then reset the active state once the last
            /// element has spawned.
            /// </summary>
            private void ProcessWave(ref WaveNative wave, ref Random random)
            {
                bool waveSpawned = ProcessWaveSpawn( ref wave,
                                                     out bool wavePredictionTriggered,
                                                     out bool waveBeenTriggered);

                ProcessWaveComponents(ref wave, ref random, waveSpawned, wavePredictionTriggered, waveBeenTriggered,
                                      out bool lastWaveElementSpawned);

                ProcessWaveHolderSet(ref wave, lastWaveElementSpawned, waveSpawned);

                if (lastWaveElementSpawned)
                {
                    ProcessWaveActiveStateReset(ref wave);
                }
            }

            private void ProcessWaveHolderSet(ref WaveNative wave, bool lastWaveElementSpawned, bool waveSpawned)
            {   
                // On a spawn frame this is the placeholder entity created in ProcessWaveSpawn.
                // Otherwise it is the real entity set by RemapNewWaveHoldersToWave.
                Entity waveHolderEntityRef = wave.ActiveWaveReference();

                if (waveSpawned)
                {
                    // Adding a component to a placeholder is valid within the same buffer. A
                    // holder created already fully spawned is skipped by the remap job, so it
                    // stays unmapped.
                    _commandBuffer.AddComponent(waveHolderEntityRef, new WaveHolder
                    {
                        mapped = false,
                        fullySpawned = lastWaveElementSpawned,
                        waveDestroyed = false,
                        major = wave.waveType == WaveType.Major,
                        waveId = wave.waveId,
                    });
                }
                else if (lastWaveElementSpawned)
                {
                    // Written directly through the lookup rather than the buffer, so the change is
                    // visible at once. This needs the reference to be a real entity already bound
                    // by the remap.
                    WaveHolder activeWaveHolder = _waveHolderDataRW[waveHolderEntityRef];
                    activeWaveHolder.fullySpawned = true;
                    _waveHolderDataRW[waveHolderEntityRef] = activeWaveHolder;
                }
            }

            private void ProcessWaveActiveStateReset(ref WaveNative wave)
            {
                // ResetWaveActiveState always runs. The components' own active state is reset only
                // when preserveSpawnPoint is off; with it on, they keep their current state.
                wave.ResetWaveActiveState();
                if (wave.preserveSpawnPoint)
                {
                    return;
                }

                for (int i = 0; i < wave.waveComponents.Length; i++)
                {
                    WaveComponentNative waveComponent = wave.waveComponents[i];
                    waveComponent.ResetWaveComponentActiveState();

                    wave.waveComponents[i] = waveComponent;
                }
            }

            private bool ProcessWaveSpawn(ref WaveNative wave, out bool wavePredictionTriggered, out bool waveBeenTriggered)
            {
                waveBeenTriggered = false;

                // Predictions are evaluated before the spawn checks, so an indicator can be raised
                // on a frame where the wave does not spawn.
                TriggerWaveUIPrediction(ref wave, out wavePredictionTriggered);
                ProcessWavePredictionTriggers(ref wave, ref wavePredictionTriggered);

                // Outside TriggerOnly mode, a wave whose WaveSpawned check holds cannot spawn
                // again; TriggerOnly mode skips this check.
                if (_wavesConfigNative.waveCounterMode != WavesMode.TriggerOnly && wave.WaveSpawned())
                {
                    return false;
                }

                CheckWaveSpawn(ref wave, out bool shouldSpawn, ref waveBeenTriggered);

                // A finished finite repeat blocks the spawn even when a trigger asked for it, and
                // that trigger id has already been consumed.
                if (!shouldSpawn || (wave.IsRepeat() && wave.FiniteRepeatDone()))
                {
                    return false;
                }

                TriggerWaveUIRefresh(ref wave);

                // Health increase is computed before the notifications so that the message can
                // announce an upgraded wave.
                CalculateHealthIncrease(ref wave, out bool healthIncrease);
                RunWaveSpawnNotifications(ref wave, healthIncrease);

                // Both increase checks read spawnsCount before the increment below, so they see
                // the number of earlier spawns.
                CalculateCountIncrease(ref wave);

                // This entity becomes the wave holder once the WaveHolder component is added in
                // ProcessWaveHolderSet. It is a linked group of its own, so the save maps it.
                Entity worldVisualHolderIndicator = _commandBuffer.CreateEntity();
                _commandBuffer.AddBuffer<LinkedEntityGroup>(worldVisualHolderIndicator).Add(worldVisualHolderIndicator);

                TriggerFinalWave(ref wave);

                if (wave.waveType == WaveType.Major)
                {
                    _commandBuffer.AddComponent<ActiveWaveSwitchMusic>(worldVisualHolderIndicator);
                }

                // Example: a repeating wave due at 300 with interval 120 becomes due at 420. A
                // triggered wave that does not repeat gets the previous frame's time. On the next
                // update that time lies in the past, so the trigger checks skip the wave from then
                // on.
                wave.waveDynamicData.spawnsCount++;
                wave.waveDynamicData.activeWaveReference = worldVisualHolderIndicator;
                if (wave.repeatMode != RepeatType.None && !wave.FiniteRepeatDone())
                {
                    wave.waveDynamicData.nextSpawnTime += wave.repeatInterval;
                }
                else if (waveBeenTriggered)
                {
                    wave.waveDynamicData.nextSpawnTime = _previousFrameElapsedTime;
                }

                return true;
            }

            private void ProcessWavePredictionTriggers(ref WaveNative wave, ref bool wavePredictionTriggered)
            {
                // Prediction triggers only matter in TriggerOnly mode; in the other modes,
                // predictions come from timing in TriggerWaveUIPrediction.
                if (_wavesConfigNative.waveCounterMode != WavesMode.TriggerOnly)
                {
                    return;
                }

                // A wave whose next spawn time is already behind the window cannot take a trigger.
                if (wave.GetNextSpawnTime() < _previousFrameElapsedTime)
                {
                    return;
                }

                // Id 0 is a trigger for any wave, and removing it means only the first eligible
                // wave in config order gets it. Example: with waves 3 and 5 both eligible and the
                // set {0}, wave 3 takes it and wave 5 sees nothing.
                bool globalTrigger = _wavePredictionTriggers.Contains(0);
                if (globalTrigger)
                {
                    _wavePredictionTriggers.Remove(0);
                }

                bool waveTrigger = _wavePredictionTriggers.Contains(wave.waveId);
                if (waveTrigger)
                {
                    _wavePredictionTriggers.Remove(wave.waveId);
                }

                // ORed with the timed prediction result, so either source raises the indicator.
                wavePredictionTriggered = wavePredictionTriggered || globalTrigger || waveTrigger;
            }

            private void CheckWaveSpawn(ref WaveNative wave, out bool shouldSpawn, ref bool waveBeenTriggered)
            {   
                // In TriggerOnly mode only triggers can spawn a wave; in the other modes the timer
                // can spawn it on its own.
                shouldSpawn = _wavesConfigNative.waveCounterMode != WavesMode.TriggerOnly && ShouldSpawn(wave.GetNextSpawnTime());

                // Uses the same past-time filter and the same handling of global id 0 as
                // ProcessWavePredictionTriggers.
                if (wave.GetNextSpawnTime() < _previousFrameElapsedTime)
                {
                    return;
                }

                bool globalTrigger = _waveTriggers.Contains(0);
                if (globalTrigger)
                {
                    _waveTriggers.Remove(0);
                }

                bool waveTrigger = _waveTriggers.Contains(wave.waveId);
                if (waveTrigger)
                {
                    _waveTriggers.Remove(wave.waveId);
                }

                // Only a trigger, not the timer, marks the wave as triggered. That flag later
                // realigns the wave's next spawn time and its sub-wave times.
                waveBeenTriggered = globalTrigger || waveTrigger;
                shouldSpawn = shouldSpawn || globalTrigger || waveTrigger;
            }

            private void TriggerWaveUIPrediction(ref WaveNative wave, out bool wavePredictionTriggered)
            {
                wavePredictionTriggered = false;

                // Timed predictions apply only to Major waves that have a prediction, and only
                // outside TriggerOnly mode.
                if (_wavesConfigNative.waveCounterMode == WavesMode.TriggerOnly ||
                    wave.waveType != WaveType.Major ||
                    !wave.HasPrediction())
                {
                    return;
                }

                float nextSpawnTime = wave.GetNextSpawnPredictionTime(_dayLength);

                // Normally the indicator fires once, on the frame the prediction time enters the
                // window. When forced, it fires whenever the previous time lies between the
                // prediction and the spawn. Example: with prediction 240 and spawn 300, a previous
                // time of 250 shows it, while 230 or 300 does not.
                if ((_forceIndicatorsRefresh &&
                     (nextSpawnTime > _previousFrameElapsedTime ||
                      _previousFrameElapsedTime >= wave.GetNextSpawnTime())) ||
                    (!_forceIndicatorsRefresh && !ShouldSpawn(nextSpawnTime)))
                {
                    return;
                }

                wavePredictionTriggered = true;
                TriggerWaveUIRefresh(ref wave);
            }

            private void TriggerWaveUIRefresh(ref WaveNative wave)
            {   
                // Only Major waves raise the waves UI refresh event.
                if (wave.waveType != WaveType.Major)
                {
                    return;
                }

                _commandBuffer.AddComponent(_commandBuffer.CreateEntity(), new WavesStateUpdateEvent());
            }

            /// <summary>
            /// The FinalWaveTrigger entity created here is what Save later detects to set
            /// withFinalWaveTrigger.
            /// </summary>
            private void TriggerFinalWave(ref WaveNative wave)
            {
                if (!wave.isFinalWave)
                {
                    return;
                }

                Entity entity = _commandBuffer.CreateEntity();

                _commandBuffer.AddComponent(entity, new FinalWaveTrigger());
            }

            private void CalculateHealthIncrease(ref WaveNative wave, out bool healthIncrease)
            {
                healthIncrease = false;

                // Only repeating waves past the start of health increase qualify. When a check
                // fails, the stored healthIncrease keeps its earlier value.
                if (!wave.IsRepeat() || !wave.HealthIncreaseStarted())
                {
                    return;
                }

                if (!ShouldIncrease(ref wave, wave.increaseHealthWaveStart, wave.increaseHealthInterval, out int increasePower))
                {
                    return;
                }

                // Example: spawnsCount 7, start 3 and interval 2 give stage 4, which triggers an
                // increase with power 3.
                wave.waveDynamicData.healthIncrease = increasePower;
                healthIncrease = true;
            }

            private void CalculateCountIncrease(ref WaveNative wave)
            {
                if (!wave.IsRepeat() || !wave.CountIncreaseStarted() || wave.FiniteCountIncreaseDone())
                {
                    return;
                }

                if (!ShouldIncrease(ref wave, wave.increaseCountWaveStart, wave.increaseCountInterval, out int increasePower))
                {
                    return;
                }

                // Example: multiplier 0.25 and power 3 give 1.25^3 = 1.953125, so a group of 8
                // units then spawns round(15.625) = 16.
                wave.waveDynamicData.countIncrease = math.pow(1 + wave.increaseCountMultiplier, increasePower);
            }

            private void RunWaveSpawnNotifications(ref WaveNative wave, bool healthIncrease)
            {
                // Minor waves spawn without notifications.
                if (wave.waveType == WaveType.Minor)
                {
                    return;
                }

                _commandBuffer.AddComponent(_commandBuffer.CreateEntity(), new PlayNotificationAudioTask
                {
                    audioEventTypeType = Audio.NotificationAudioEventType.WaveStart
                });

                // This initial value is overwritten on every path that does not throw.
                EnumsStorage.PredefinedWarningMessageType messageType = EnumsStorage.PredefinedWarningMessageType.CantShootHere;

                // A final wave overrides the configured notification type for both the warning
                // message and the attack audio.
                if (wave.isFinalWave)
                {
                    messageType = EnumsStorage.PredefinedWarningMessageType.FinalWave;
                }
                else
                {
                    switch (wave.notificationType)
                    {
                        case WaveNotificationType.Default:
                            messageType = EnumsStorage.PredefinedWarningMessageType.WaveComing;
                            break;
                        case WaveNotificationType.AllSides:
                            messageType = EnumsStorage.PredefinedWarningMessageType.AllSidesWave;
                            break;
                        case WaveNotificationType.DefaultWithIncreaseAlert:
                            messageType = healthIncrease ? EnumsStorage.PredefinedWarningMessageType.WaveComingUpgraded : EnumsStorage.PredefinedWarningMessageType.WaveComing;
                            break;
                        case WaveNotificationType.AllSidesWithIncreaseAlert:
                            messageType = healthIncrease ? EnumsStorage.PredefinedWarningMessageType.AllSidesWaveUpgraded : EnumsStorage.PredefinedWarningMessageType.AllSidesWave;
                            break;
                        default:
                            throw new System.ArgumentOutOfRangeException();
                    }
                }

                _commandBuffer.AddComponent(_commandBuffer.CreateEntity(), new UIBridgeCommandPredefinedWarning
                {
                    messageType = messageType
                });

                Audio.NotificationAudioEventType audioEventType = Audio.NotificationAudioEventType.WaveAttack;

                if (wave.isFinalWave)
                {
                    audioEventType = Audio.NotificationAudioEventType.WaveAttackLast;
                }
                else
                {
                    switch (wave.notificationType)
                    {
                        case WaveNotificationType.Default:
                            audioEventType = Audio.NotificationAudioEventType.WaveAttack;
                            break;
                        case WaveNotificationType.AllSides:
                        case WaveNotificationType.AllSidesWithIncreaseAlert:
                            audioEventType = Audio.NotificationAudioEventType.WaveAttackAllSide;
                            break;
                        case WaveNotificationType.DefaultWithIncreaseAlert:
                            audioEventType = Audio.NotificationAudioEventType.WaveAttack;
                            break;
                        default:
                            throw new System.ArgumentOutOfRangeException();
                    }
                }

                _commandBuffer.AddComponent(_commandBuffer.CreateEntity(), new PlayNotificationAudioTask
                {
                    audioEventTypeType = audioEventType
                });
            }

            /// <summary>
            /// UnsafeList is a view over shared memory, so writing the element back through this
            /// local copy updates the config.
            /// </summary>
            private void ProcessWaveComponents(ref WaveNative wave, ref Random spawned, bool waveSpawned, bool wavePredictionTriggered,
                                               bool waveBeenTriggered, out bool lastWaveElementSpawned)
            {
                lastWaveElementSpawned = false;

                UnsafeList<WaveComponentNative> waveComponents = wave.waveComponents;
                for (int i = 0; i < waveComponents.Length; i++)
                {
                    WaveComponentNative waveComponent = waveComponents[i];
                    ProcessWaveComponent(ref wave, ref waveComponent, ref spawned, ref lastWaveElementSpawned, waveSpawned, wavePredictionTriggered, waveBeenTriggered);
                    waveComponents[i] = waveComponent;
                }
            }

            private void ProcessWaveComponent(ref WaveNative wave, ref WaveComponentNative waveComponent, ref Random random, ref bool lastWaveElementSpawned,
                                              bool waveSpawned, bool wavePredictionTriggered, bool waveBeenTriggered)
            {
                // The component's own spawn is processed first, then its sub-waves; either one can
                // mark the last element as spawned.
                ProcessWaveComponentSpawn(ref wave, ref waveComponent, ref random, ref lastWaveElementSpawned, waveSpawned, wavePredictionTriggered);
                ProcessSubWaves(ref wave, ref waveComponent, ref random, ref lastWaveElementSpawned, waveBeenTriggered);
            }

            private void ProcessWaveComponentSpawn(ref WaveNative wave, ref WaveComponentNative waveComponent, ref Random random, ref bool lastWaveElementSpawned,
                                                   bool waveSpawned, bool wavePredictionTriggered)
            {
                // Runs on every call but returns early when SpawnPointsCalculated holds.
                CalculateSpawnPoints(ref waveComponent, ref random);

                // Indicators are shown on prediction frames and on spawn frames alike.
                if (wavePredictionTriggered || waveSpawned)
                {
                    ProcessWaveComponentIndicator(ref wave, ref waveComponent);
                }

                if (!waveSpawned)
                {
                    return;
                }

                SpawnWaveUnits(ref wave, ref waveComponent, ref waveComponent.unitsInWave, ref random);

                if (waveComponent.isLastSpawned)
                {
                    lastWaveElementSpawned = true;
                }
                // Records the wave's next spawn time on the component after each spawn.
                waveComponent.waveComponentDynamicData.nextSpawnTime = wave.GetNextSpawnTime();
            }

            private void ProcessWaveComponentIndicator(ref WaveNative wave, ref WaveComponentNative waveComponent)
            {
                if (wave.waveType != WaveType.Major)
                {
                    return;
                }

                WavesUtilityData.GetWaveComponentSpawnCenterPoint(  ref waveComponent, out float2 worldCenterOfMass, 
                                                                    _wavesConfigNative, _cellSize);

                _commandBuffer.AddComponent(_commandBuffer.CreateEntity(), new WaveIndicatorEvent
                {
                    WaveId = waveComponent.parentWaveId,
                    WaveComponentId = waveComponent.waveComponentId,
                    WorldCenterOfMass = worldCenterOfMass,
                    State = WaveIndicatorState.Show
                });
            }

            private void CalculateSpawnPoints(ref WaveComponentNative waveComponent, ref Random random)
            {
                if (waveComponent.SpawnPointsCalculated())
                {
                    return;
                }

                // Copies the side and group index from the component named by
                // inheritPointsFromWave and inheritPointsFromWaveComponent, using the first
                // matching wave. The source's values are read as they stand at this moment, and
                // the start index along the front is drawn anew, so the two fronts can differ. If
                // nothing matches, nothing is filled.
                if (waveComponent.usePointsFromAnotherWaveComponent)
                {
                    for (int i = 0; i < _wavesConfigNative.waves.Length; i++)
                    {
                        WaveNative wave = _wavesConfigNative.waves[i];
                        if (wave.waveId != waveComponent.inheritPointsFromWave)
                        {
                            continue;
                        }

                        for (int j = 0; j < wave.waveComponents.Length; j++)
                        {
                            WaveComponentNative sourceWaveComponent = wave.waveComponents[j];
                            if (sourceWaveComponent.waveComponentId != waveComponent.inheritPointsFromWaveComponent)
                            {
                                continue;
                            }

                            WaveSide pointGroupSide = sourceWaveComponent.waveComponentDynamicData.pointGroupSide;
                            int pointGroupIndex = sourceWaveComponent.waveComponentDynamicData.pointGroupIndex;
                            FillWaveComponentPointsData(ref waveComponent, ref random, pointGroupSide, pointGroupIndex);

                            return;
                        }

                        return;
                    }

                    return;
                }

                //  separate side calculation

                WaveSide spawnSide = waveComponent.spawnSide;

                // NextInt's upper bound is exclusive, so the shift is 1 to 4 and the side is one
                // of 2, 4, 8 or 16.
                if (waveComponent.spawnSide == WaveSide.Random)
                {
                    spawnSide = (WaveSide) ((byte)(1 << random.NextInt(FirstSideShift, LastSideShift + 1)));
                }

                int groupsCount = _wavesConfigNative.waveSpawnPointGroups.GetGroupsCountForSide(spawnSide);

                // If the chosen side has no point groups, the other single-bit sides are tried in
                // random order until one has groups. The loop breaker caps this at LastSideShift
                // iterations.
                if (groupsCount <= 0)
                {
                    NativeList<WaveSide> availableSides = new NativeList<WaveSide>(Allocator.Temp);

                    for (int i = FirstSideShift; i <= LastSideShift; i++)
                    {
                        WaveSide availableSide = (WaveSide)(1 << i);

                        if (availableSide == spawnSide)
                        {
                            continue;
                        }

                        availableSides.Add(availableSide);
                    }

                    InfiniteLoopBreaker.Create(out InfiniteLoopBreaker loopBreaker, LastSideShift);
                    while (loopBreaker.MoveNext() && groupsCount == 0 && availableSides.Length > 0)
                    {
                        int randomSideIndex = random.NextInt(0, availableSides.Length);
                        spawnSide = availableSides[randomSideIndex];
                        availableSides.RemoveAt(randomSideIndex);
                        groupsCount = _wavesConfigNative.waveSpawnPointGroups.GetGroupsCountForSide(spawnSide);
                    }
                }

                // When no side has groups, the component gets no points and the failure is logged.
                if (groupsCount <= 0)
                {
                    Debug.LogError($"There is no sides for wave spawn found! Wave Component Id ({waveComponent.waveComponentId}) -> Wave Id ({waveComponent.parentWaveId})");
                    return;
                }

                FillWaveComponentPointsData(ref waveComponent, ref random, spawnSide, random.NextInt(0, groupsCount));
            }

            private void FillWaveComponentPointsData(ref WaveComponentNative waveComponent, ref Random random, WaveSide spawnSide, int pointGroupIndex)
            {
                waveComponent.waveComponentDynamicData.pointGroupSide = spawnSide;
                waveComponent.waveComponentDynamicData.pointGroupIndex = pointGroupIndex;

                // front elements count
                WaveSpawnPoints wavePoints = _wavesConfigNative.waveSpawnPointGroups.GetGroupForSide(spawnSide, waveComponent.waveComponentDynamicData.pointGroupIndex);
                // Example: a group of 10 points with maximumFrontLength 4 gives a front of 4
                // points starting at an index from 0 to 5. When the group has no more points than
                // the maximum, the range is empty and NextInt returns 0.
                waveComponent.waveComponentDynamicData.pointsCount = math.min(wavePoints.PointsCount,
                                                                              waveComponent.maximumFrontLength);

                // front start
                waveComponent.waveComponentDynamicData.pointIndex = random.NextInt(0, 
                                                                                   math.clamp(wavePoints.PointsCount - waveComponent.waveComponentDynamicData.pointsCount,
                                                                                   0, int.MaxValue));
            }

            private void ProcessSubWaves(ref WaveNative wave, ref WaveComponentNative waveComponent, ref Random random, ref bool lastWaveElementSpawned, bool waveSpawned)
            {
                if (!waveComponent.subWaves.IsCreated)
                {
                    return;
                }

                UnsafeList<SubWaveNative> subWaves = waveComponent.subWaves;
                for (int i = 0; i < subWaves.Length; i++)
                {
                    SubWaveNative subWave = subWaves[i];
                    ProcessSubWave(ref wave, ref waveComponent, ref subWave, ref random, ref lastWaveElementSpawned, waveSpawned);
                    subWaves[i] = subWave;
                }
            }

            private void ProcessSubWave(ref WaveNative wave, ref WaveComponentNative waveComponent, ref SubWaveNative subWave, ref Random random,
                                        ref bool lastWaveElementSpawned, bool waveBeenTriggered)
            {
                // This parameter carries the wave's trigger flag. On a triggered frame, the
                // sub-wave is realigned to the wave's new spawn time plus its offset.
                if (waveBeenTriggered)
                {
                    subWave.subWaveDynamicData.nextSpawnTime = wave.waveDynamicData.nextSpawnTime + subWave.spawnOffset;
                }

                // A sub-wave spawns only while the wave's WaveSpawned check holds and its own time
                // enters this frame's window.
                if (!ShouldSpawn(subWave.GetNextSpawnTime()) || !wave.WaveSpawned())
                {
                    return;
                }

                SpawnWaveUnits(ref wave, ref waveComponent, ref subWave.unitsInWave, ref random);

                if (subWave.isLastSpawned)
                {
                    lastWaveElementSpawned = true;
                }
                // Realigns from the wave's stored time, which has already advanced on repeat.
                // Example: a wave now due at 420 with offset 30 makes the sub-wave next due at
                // 450.
                subWave.subWaveDynamicData.nextSpawnTime = wave.waveDynamicData.nextSpawnTime + subWave.spawnOffset;
            }

            private void SpawnWaveUnits(ref WaveNative wave, ref WaveComponentNative waveComponent, ref UnsafeList<WaveUnitsData> unitsInWave, ref Random random)
            {
                BuildUnitsSpawnGroupsData(  ref wave, ref unitsInWave, 
                                            out int totalCount, out NativeList<WaveUnitsData> prefabsToSpawn, out NativeList<int> prefabsToSpawnCount);
                BuildUnitsSpawnPositions(   ref waveComponent, ref random, totalCount, 
                                            out NativeList<float2> positionsToSpawn, out int2 direction);

                // Each step picks one of the remaining prefab groups uniformly, not weighted by
                // count, plus a random free position. The position is removed with swap-back, so
                // no position is used twice.
                while (prefabsToSpawnCount.Length > 0)
                {
                    int prefabIndex = random.NextInt(0, prefabsToSpawn.Length);
                    int remainingCount = prefabsToSpawnCount[prefabIndex];
                    remainingCount -= 1;
                    prefabsToSpawnCount[prefabIndex] = remainingCount;

                    // A group leaves both lists once its count reaches exactly zero after this
                    // decrement.
                    bool removePrefab = prefabsToSpawnCount[prefabIndex] == 0;

                    WaveUnitsData waveUnitData = prefabsToSpawn[prefabIndex];
                    Entity prefab = _prefabsMap[waveUnitData.prefab];
                    Entity instance = _commandBuffer.Instantiate(prefab);

                    int posIndex = random.NextInt(0, positionsToSpawn.Length);
                    float2 pos = positionsToSpawn[posIndex];
                    positionsToSpawn.RemoveAtSwapBack(posIndex);

                    // Example: stage 2, increaseHealthMultiplier 0.5 and power multiplier 1 give
                    // (1 + 2 / 0.5)^(2 × 0.5 × 1) = 5. Max health is multiplied by 5, and current
                    // health starts at the new maximum.
                    if (wave.waveDynamicData.healthIncrease > 0 &&
                        waveUnitData.increaseHealthMultiplier > 0)
                    {
                        HealthBase healthBase = _healthBaseDataRO[prefab];
                        float increaseHealthMultiplier = waveUnitData.increaseHealthMultiplier;
                        float healthPowerMultiplier = wave.increaseHealthPowerMultiplier > 0 ? wave.increaseHealthPowerMultiplier : _healthPowerMultiplierDefaultValue;
                        int increaseStage = wave.waveDynamicData.healthIncrease;
                        healthBase.SetMaxHealthMultiplier(this, math.pow(1 + increaseStage / increaseHealthMultiplier, increaseStage * increaseHealthMultiplier * healthPowerMultiplier));
                        _commandBuffer.SetComponent(instance, healthBase);
                        _commandBuffer.SetComponent(instance, new Health { currentHealth = healthBase.value.Value.maxHealth * healthBase.GetMaxHealthMultiplier() });
                    }

                    _commandBuffer.SetComponent(instance, new Unity.Transforms.Translation { Value = pos.ToF3() });

                    _commandBuffer.SetComponent(instance, new Unity.Transforms.Rotation
                    {
                        Value = quaternion.LookRotationSafe(((float2)direction).ToF3(), math.up())
                    });

                    // Units start disabled, hidden in fog and in defend state, facing inward from
                    // their side.
                    _commandBuffer.AddComponent(instance, new WaveUnitDisabled
                    {
                        direction = direction
                    });

                    // On a spawn frame the reference is the buffer's placeholder, which playback
                    // rewrites to the created holder entity; on sub-wave frames it is the already
                    // bound real entity.
                    _commandBuffer.AddComponent(instance, new WaveHolderReference
                    {
                        value = wave.waveDynamicData.activeWaveReference,
                        waveComponentId = waveComponent.waveComponentId
                    });

                    _commandBuffer.AddComponent(instance, new HideUnitInFog
                    {
                        Value = 1
                    });

                    _commandBuffer.AddComponent(instance, InDefend.Null);

                    _commandBuffer.AddComponent(instance, new UnitFightState(EnumsStorage.UnitFightStates.InDefend));

                    if (removePrefab)
                    {
                        prefabsToSpawn.RemoveAt(prefabIndex);
                        prefabsToSpawnCount.RemoveAt(prefabIndex);
                    }
                }
            }
            
            private void BuildUnitsSpawnGroupsData( ref WaveNative wave, ref UnsafeList<WaveUnitsData> unitsInWave, 
                out int totalCount, out NativeList<WaveUnitsData> prefabsToSpawn, out NativeList<int> prefabsToSpawnCount)
            {
                prefabsToSpawn = new NativeList<WaveUnitsData>(Allocator.Temp);
                prefabsToSpawnCount = new NativeList<int>(Allocator.Temp);
                totalCount = 0;

                for (int i = 0; i < unitsInWave.Length; i++)
                {
                    WaveUnitsData waveUnitData = unitsInWave[i];
                    prefabsToSpawn.Add(waveUnitData);

                    // When a count increase exists, each group's count is scaled and rounded;
                    // otherwise the configured count is used. totalCount sizes the position list
                    // so that each unit gets its own position.
                    int count = wave.waveDynamicData.countIncrease > 0 ?
                                (int)math.round(unitsInWave[i].count * wave.waveDynamicData.countIncrease) :
                                unitsInWave[i].count;
                    prefabsToSpawnCount.Add(count);
                    totalCount += count;
                }
            }

            private void BuildUnitsSpawnPositions(ref WaveComponentNative waveComponent, ref Random random, int totalCount,
                                                  out NativeList<float2> positionsToSpawn, out int2 direction)
            {
                positionsToSpawn = new NativeList<float2>(totalCount, Allocator.Temp);

                WaveSide pointGroupSide = waveComponent.waveComponentDynamicData.pointGroupSide;
                // Units face inward, away from their side: North faces (0, -1), East (-1, 0),
                // South (0, 1), and any other value (1, 0).
                direction = pointGroupSide switch
                {
                    WaveSide.North => new int2(0, -1),
                    WaveSide.East => new int2(-1, 0),
                    WaveSide.South => new int2(0, 1),
                    _ => new int2(1, 0)
                };

                pointGroupSide = waveComponent.waveComponentDynamicData.pointGroupSide;
                // Pushes the whole formation 15 units outward along the side's normal, opposite to
                // the facing direction.
                float2 groupNormalOffset =  pointGroupSide switch
                {
                    WaveSide.North => new float2(0f, 15f),
                    WaveSide.East => new float2(15f, 0f),
                    WaveSide.South => new float2(0f, -15f),
                    _ => new float2(-15f, 0f)
                };

                WaveSpawnPoints spawnPoints = _wavesConfigNative.waveSpawnPointGroups.GetGroupForSide(waveComponent.waveComponentDynamicData.pointGroupSide,
                                                                                                      waveComponent.waveComponentDynamicData.pointGroupIndex);

                float2 startCellCenter = WavesUtilityData.GetInitialCellPos(waveComponent.waveComponentDynamicData.pointIndex, spawnPoints, _cellSize);
                // Front length in world units; a row wraps once the along-front offset reaches it.
                float thresholdEnd = waveComponent.waveComponentDynamicData.pointsCount * _cellSize;
                // A half-cell step opposite to the facing direction, used to start each new row
                // behind the previous one.
                float2 startDxDy = (float2)direction * -1 * _cellSizeHalf;

                float2 walkSideDxDy = new float2(_cellSizeHalf);
                float2 offset = float2.zero;

                // Example: cellSize 2 and pointsCount 4 give a half step of 1 and a threshold of
                // 8, so each row holds 8 units and 20 units make rows of 8, 8 and 4. Each position
                // also gets a jitter of up to 0.5 on each axis.
                for (int count = 0; count < totalCount; count++)
                {
                    float2 randomOffsetPos = random.NextFloat2(-0.5f, 0.5f);
                    float2 spawnPos = startCellCenter + groupNormalOffset + randomOffsetPos + offset;

                    positionsToSpawn.AddNoResize(spawnPos);

                    // The front runs across the facing axis. For a facing along x it walks along y
                    // and steps rows in x; otherwise the axes are swapped.
                    if (math.abs(startDxDy.x) > 0)
                    {
                        offset.y += walkSideDxDy.y;
                        if (offset.y >= thresholdEnd)
                        {
                            offset.y = 0;
                            offset.x += startDxDy.x;
                        }
                    }
                    else
                    {
                        offset.x += walkSideDxDy.x;
                        if (offset.x >= thresholdEnd)
                        {
                            offset.x = 0;
                            offset.y += startDxDy.y;
                        }
                    }
                }
            }

            private bool ShouldIncrease(ref WaveNative wave, int startWave, int interval, out int increaseNumber)
            {
                // Spawns before startWave count as stage 0. Example: spawnsCount 2 with start 3
                // gives stage 0, which is an increase with power 1; stage 5 with interval 2 gives
                // no increase and power 3.
                int stageWaveStart = math.clamp(wave.waveDynamicData.spawnsCount - startWave, 0, int.MaxValue);
                bool increase = stageWaveStart % interval == 0;
                increaseNumber = stageWaveStart / interval + 1;
                return increase;
            }

            private bool ShouldSpawn(float nextSpawnTime)
            {
                // The window is open at the previous time and closed at the current one, so a
                // given time matches on exactly one of two consecutive updates. Example: a wave
                // due at 10 fires in the frame from 9.98 to 10.01 but not in the next frame from
                // 10.01 to 10.03.
                return _previousFrameElapsedTime < nextSpawnTime && nextSpawnTime <= _elapsedTime;
            }
        }

        #endregion

        #region RemapNewWaveHoldersToWave

        /// <summary>
        /// Binds each WaveHolder that is not yet mapped to the first wave with the same id, as long
        /// as the holder is not fully spawned, and stores the holder's real entity as that wave's
        /// active reference. Holders created already fully spawned, or whose id matches no wave,
        /// stay unmapped and are checked again on later updates.
        /// </summary>
        [BurstCompile]
        public struct RemapNewWaveHoldersToWave : IJobEntityBatch
        {
            [ReadOnly]
            private EntityTypeHandle _entityHandleRO;
            private ComponentTypeHandle<WaveHolder> _waveHolderHandleRW;

            private WavesConfigNative _wavesConfigNative;

            public static void Run(SystemBase system, EntityQuery query, WavesConfigNative wavesConfigNative)
            {
                JobEntityBatchExtensions.Run(new RemapNewWaveHoldersToWave
                {
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _waveHolderHandleRW = system.GetComponentTypeHandle<WaveHolder>(false),
                    _wavesConfigNative = wavesConfigNative
                }, query);
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                NativeArray<Entity> entities = batchInChunk.GetNativeArray(_entityHandleRO);
                NativeArray<WaveHolder> waveHolders = batchInChunk.GetNativeArray(_waveHolderHandleRW);

                for (int i = 0; i < entities.Length; i++)
                {
                    WaveHolder waveHolder = waveHolders[i];

                    if (waveHolder.mapped)
                    {
                        continue;
                    }

                    NativeArray<WaveNative> waves = _wavesConfigNative.waves;

                    for (int j = 0; j < waves.Length; j++)
                    {
                        WaveNative wave = waves[j];

                        if (waveHolder.waveId != wave.waveId || waveHolder.fullySpawned)
                        {
                            continue;
                        }

                        // The waves array shares memory with GameState.WavesConfig, so this
                        // write-back updates the config used on later frames.
                        wave.waveDynamicData.activeWaveReference = entities[i];
                        waves[j] = wave;
                        waveHolder.mapped = true;
                        break;
                    }

                    // Writes the mapped flag back through the chunk array, so the holder is
                    // skipped on later runs.
                    waveHolders[i] = waveHolder;
                }
            }
        }

        #endregion
    }
}
