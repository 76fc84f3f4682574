/*
 * Each simulation frame, every configured disaster is checked against the session clock. When one
 * ends or starts, one-frame Start/End trigger entities are emitted, and a CurrentDisasterSingleton
 * records the disaster that is running. The config lives in the shared GameState.DisastersConfig:
 * it is built from mission settings in OnStartRunning or restored by Load, written out by Save,
 * and disposed in OnDestroy. Each update queues destruction of the previous trigger entities, then
 * schedules ProcessDisastersJob, which makes all structural changes through the change and destroy
 * command buffers. CurrentDisasterChecksUtility bundles the current disaster entity, the config
 * and the frame times so other systems can query disaster state from inside their own jobs.
 */
using Attributes;
using Components;
using Components.RawComponents.UIComponents;
using Components.SingletonComponents;
using Door407.Integrations.Runtime;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine;

namespace Systems
{
    /// <summary>
    ///     System, that is responsible for starting and ending disasters during gameplay.
    ///     Check is the disaster should end / should spawn is performed, if there is any event, Start/End Disaster singleton
    ///     is created.
    ///     Disaster effect can be subscribed to UpdateAfter these System, but are usually checked OnUpdateAfter.
    ///     If the disaster should spawn, CurrentDisasterData singleton is created / modified.
    /// </summary>
    public class DisastersSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Archetype holding only CurrentDisasterSingleton. It is created once and handed to the
        /// job so the singleton can be created through the command buffer.
        /// </summary>
        private EntityArchetype   _currentDisasterSingletonArchetype;
        /// <summary>
        /// Matches entities carrying either trigger. Triggers live one frame because every update
        /// queues them for destruction.
        /// </summary>
        private EntityQuery       _disasterTriggerQuery;

        /// <summary>
        /// Returns null when no config was ever built, for example in a mission without disasters,
        /// where OnStartRunning disables the system before creating one.
        /// </summary>
        public DisastersConfigSaved Save()
        {
            if (!GameStateSystems.GameState.DisastersConfig.IsCreated) {
                return null;
            }

            return GameStateSystems.GameState.DisastersConfig.Save();
        }
        
        /// <summary>
        /// A null save leaves state untouched. Because OnStartRunning returns early when a config
        /// already exists, a config loaded before the system starts running is kept and not rebuilt
        /// from mission settings.
        /// </summary>
        public void Load(DisastersConfigSaved config)
        {
            if (config == null) {
                return;
            }

            GameStateSystems.GameState.DisastersConfig = new DisastersConfigNative(config);
        }

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // Updates run only while both singletons exist, which is why OnStartRunning can read
            // CurrentSettingsSingleton without checking for it.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();

            // The Valid check means the archetype is only created the first time, even if this
            // method runs again.
            if (!_currentDisasterSingletonArchetype.Valid)
            {
                _currentDisasterSingletonArchetype = EntityManager.CreateArchetype(
                    typeof(CurrentDisasterSingleton)
                );
            }

            // Any, not All, so an entity with just one of the two triggers matches.
            _disasterTriggerQuery = GetEntityQuery(new EntityQueryDesc
                {
                    Any = new[] {ComponentType.ReadOnly<StartDisasterSingleton>(), ComponentType.ReadOnly<EndDisasterSingleton>()}
                });
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            // The IsCreated guard skips disposal when no config was built or loaded.
            if (GameStateSystems.GameState.DisastersConfig.IsCreated)
            {
                GameStateSystems.GameState.DisastersConfig.Dispose();
            }
            
            Enabled = true; //just reset
        }

        protected override void OnStartRunning()
        {
            // A config that already exists, such as one set by Load, takes priority over the
            // mission settings.
            if (GameStateSystems.GameState.DisastersConfig.IsCreated)
            {
                return;
            }
            
            var currentSettings = GetSingleton<CurrentSettingsSingleton>();
            
            // With a missing or empty disaster list there is nothing to check, so the system is
            // switched off instead of returning early every frame.
            if (currentSettings.missionDifficultyConfiguration.optionalDisastersConfig == null ||
                currentSettings.missionDifficultyConfiguration.optionalDisastersConfig.disasters.Length == 0)
            {
                //disable, because we dont need it without disasters
                Enabled = false;
                return;
            }

            GameStateSystems.GameState.DisastersConfig = new DisastersConfigNative(currentSettings.missionDifficultyConfiguration.optionalDisastersConfig);
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // Guards frames where the system runs without a config.
            if (!GameStateSystems.GameState.DisastersConfig.IsCreated)
            {
                return;
            }

            // The previous-frame and current elapsed times form the window each disaster's
            // ShouldEnd and ShouldSpawn are tested against.
            var sessionTime = GetSingleton<CurrentSessionTimeSingleton>();
            var elapsedTime = sessionTime.elapsedTime;
            var previousFrameElapsedTime = sessionTime.previousFrameElapsedTime;
            // Queues removal of the trigger entities made on an earlier frame, before the job
            // queues this frame's new triggers.
            DestroyCommandBuffer.DestroyEntitiesForEntityQuery(_disasterTriggerQuery);
            // Assigning to Dependency makes later work on this system wait for the job.
            Dependency = ProcessDisastersJob.Schedule(this, GameStateSystems.GameState.DisastersConfig, ChangeCommandBuffer, DestroyCommandBuffer, Dependency, elapsedTime,
                previousFrameElapsedTime, _currentDisasterSingletonArchetype);
        }

        /// <summary>
        /// Single-threaded Burst job that walks the disaster list and turns end and spawn events
        /// into command-buffer changes plus a direct write to an existing CurrentDisasterSingleton.
        /// </summary>
        [BurstCompile]
        private struct ProcessDisastersJob : IJob
        {
            [ReadOnly] private DisastersConfigNative                           _disastersConfigRO;
            [ReadOnly] private float                                           _elapsedTime;
            [ReadOnly] private float                                           _previousFrameElapsedTime;
            /// <summary>
            /// Entity.Null when no CurrentDisasterSingleton existed at scheduling time.
            /// </summary>
            [ReadOnly] private Entity                                          _currentDisasterSingletonEntity;
            [ReadOnly] private EntityArchetype                                 _currentDisasterSingletonArchetype;
            [ReadOnly] private GameStateArchetypesStorage                      _gameStateArchetypesStorage;
            /// <summary>
            /// Computed on the main thread in Schedule, because it needs the store integration and
            /// mission settings.
            /// </summary>
            [ReadOnly] private bool                                            _doSarrangaRitualAchievement;
            /// <summary>
            /// Used only to overwrite an existing singleton in place. A new singleton is created
            /// through _changeBuffer instead.
            /// </summary>
            private            ComponentDataFromEntity<CurrentDisasterSingleton> _currentDisasterSingletonDataRW;
            private            EntityCommandBuffer                             _changeBuffer;
            private            EntityCommandBuffer                             _destroyBuffer;

            public static JobHandle Schedule(SystemBase system, 
                                            DisastersConfigNative disastersConfig, 
                                            EntityCommandBuffer changeBuffer, 
                                            EntityCommandBuffer destroyBuffer, JobHandle dependency, 
                                            float elapsedTime, 
                                            float previousFrameElapsedTime, EntityArchetype singletonArchetype) {
                // Settings are read only to decide the achievement flag.
                CurrentSettingsSingleton currentSettings = system.GetSingleton<CurrentSettingsSingleton>();
                
                // The achievement flag is true only when achievements are allowed, the mission id
                // equals the fixed value, the store integration is ready, and the ritual
                // achievement is not yet unlocked.
                dependency = new ProcessDisastersJob
                    {
                        _currentDisasterSingletonDataRW = system.GetComponentDataFromEntity<CurrentDisasterSingleton>(),
                        _disastersConfigRO              = disastersConfig,
                        _elapsedTime                    = elapsedTime,
                        _previousFrameElapsedTime       = previousFrameElapsedTime,
                        _currentDisasterSingletonEntity = system.HasSingleton<CurrentDisasterSingleton>() ? system.GetSingletonEntity<CurrentDisasterSingleton>() : Entity.Null,
                        _currentDisasterSingletonArchetype = singletonArchetype,
                        _changeBuffer = changeBuffer,
                        _destroyBuffer = destroyBuffer,
                        _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                        _doSarrangaRitualAchievement = currentSettings.missionConfiguration.AchievementsAllowed && currentSettings.missionConfiguration.missionId == -619759290 &&
                                                 StoreAPI.IntegrationEnabledAndReady &&
                                                 !StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_SARRANGA_RITUAL_FINISHED")
                    }
                    .Schedule(dependency);
                return dependency;
            }

            public void Execute() {
                // The snapshot from scheduling time decides between overwriting the existing
                // singleton and creating a new one for the whole loop.
                bool hadCurrentDisasterEntity = _currentDisasterSingletonEntity != Entity.Null;
                bool endedDisaster            = false;
                bool startedDisaster          = false;
                // Every disaster gets both an end check and a spawn check each frame. Its index i
                // goes into the triggers and the singleton, and
                // CurrentDisasterChecksUtility.ShouldEndThisFrame later uses that index to find
                // the config entry.
                for (int i = 0; i < _disastersConfigRO.disasters.Length; i++) {
                    DisasterNative disasterNative = _disastersConfigRO.disasters[i];
                    if (disasterNative.ShouldEnd(_elapsedTime, _previousFrameElapsedTime)) {
                        // Only logged. The End trigger and its side effects are still emitted.
                        if (!hadCurrentDisasterEntity) {
                            Debug.LogError("There is disaster which should end, but there is no CurrentDisasterSingleton! Something went wrong!");
                        }

                        endedDisaster = true;
                        // One End trigger entity per ended disaster, carrying its type and index
                        // for listeners such as DroughtAndPestilenceSystem.
                        var disasterEndEntity = _changeBuffer.CreateEntity();
                        _changeBuffer.AddComponent(disasterEndEntity, new EndDisasterSingleton(disasterNative.type, i));
                        // Requests a UI game-state update so the interface reflects the change.
                        _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.UI);

                        // Only the drought disaster shows an end warning.
                        if ( disasterNative.type == DisasterType.DroughtAndPestilence) {
                            var uiCommandEntity = _changeBuffer.CreateEntity();
                            _changeBuffer.AddComponent(uiCommandEntity, new UIBridgeCommandPredefinedWarning{messageType = Utility.EnumsStorage.PredefinedWarningMessageType.DroughtEnded});
                        }
                        
                        // The ritual achievement trigger is emitted only when the precomputed flag
                        // allows it and the ritual is the disaster ending.
                        if (_doSarrangaRitualAchievement && disasterNative.type == DisasterType.SarangaRituals) {
                            var achievementEntity = _changeBuffer.CreateEntity();
                            _changeBuffer.AddComponent<RitualFinishedAchievementTrigger>(achievementEntity);
                        }
                    }

                    // End is checked before spawn, so a disaster that ends and another that spawns
                    // in the same frame both produce triggers.
                    if (disasterNative.ShouldSpawn(_elapsedTime, _previousFrameElapsedTime)) {
                        startedDisaster = true;
                        var currentDisasterSingleton = new CurrentDisasterSingleton(disasterNative.type, i, _elapsedTime);
                        // An existing singleton is overwritten in place through the lookup.
                        // Otherwise a new entity with the archetype is created and its value set
                        // through the buffer.
                        if (hadCurrentDisasterEntity)
                        {
                            _currentDisasterSingletonDataRW[_currentDisasterSingletonEntity] = currentDisasterSingleton;
                        }
                        else
                        {
                            Entity currentDisasterSingletonEntity = _changeBuffer.CreateEntity(_currentDisasterSingletonArchetype);
                            _changeBuffer.SetComponent(currentDisasterSingletonEntity, currentDisasterSingleton);
                        }

                        var disasterStartEntity = _changeBuffer.CreateEntity();
                        _changeBuffer.AddComponent(disasterStartEntity, new StartDisasterSingleton(disasterNative.type, i));
                        _gameStateArchetypesStorage.UpdateGameState(_changeBuffer,
                            GameStateUpdateTaskType.UI);

                        // Drought maps to DroughtStarted and rituals to RitualStarted. Other
                        // disaster types start without a warning.
                        if (disasterNative.type == DisasterType.DroughtAndPestilence || disasterNative.type == DisasterType.SarangaRituals)
                        {
                            var uiCommandEntity = _changeBuffer.CreateEntity();
                            _changeBuffer.AddComponent(uiCommandEntity, new UIBridgeCommandPredefinedWarning
                            {
                                messageType = disasterNative.type == DisasterType.DroughtAndPestilence ? Utility.EnumsStorage.PredefinedWarningMessageType.DroughtStarted : Utility.EnumsStorage.PredefinedWarningMessageType.RitualStarted
                            });
                        }
                    }
                }

                // The singleton is removed only when something ended and nothing started. For
                // example, if disaster 0 ends and disaster 1 starts in the same frame, the
                // singleton stays and already holds disaster 1's data.
                if (hadCurrentDisasterEntity && endedDisaster && !startedDisaster) {
                    _destroyBuffer.DestroyEntity(_currentDisasterSingletonEntity);
                }
            }
        }

    }
    
    /// <summary>
    /// Utility struct for disasters check, this struct is used to get info about disasters, from multiple different
    /// systems, but with one single job. Can be inited in OnUpdate().
    /// </summary>
    public struct CurrentDisasterChecksUtility
    {
        /// <summary>
        /// Read-only lookup, so the utility can be copied into jobs that run alongside other
        /// readers.
        /// </summary>
        [ReadOnly] private ComponentDataFromEntity<CurrentDisasterSingleton> _currentDisasterSingletonDataRO;
        [ReadOnly] private Entity                                            _currentDisasterSingletonEntity;
        [ReadOnly] private DisastersConfigNative                             _disastersConfigRO;
        /// <summary>
        /// Length of one day in session-time units, taken from the day/night cycle settings.
        /// </summary>
        [ReadOnly] private float                                             _dayCycleLength;
        [ReadOnly] private float                                             _previousFrameElapsedTime;
        [ReadOnly] private float                                             _elapsedTime;
        
        /// <summary>
        /// GetSingletonEntity requires a CurrentDisasterSingleton, so Init is only valid while a
        /// disaster is current.
        /// </summary>
        public static CurrentDisasterChecksUtility Init(SystemBase system)
        {
            var settings = system.GetSingleton<CurrentSettingsSingleton>();
            var sessionTime = system.GetSingleton<CurrentSessionTimeSingleton>();
            return new CurrentDisasterChecksUtility
            {
                _currentDisasterSingletonDataRO = system.GetComponentDataFromEntity<CurrentDisasterSingleton>(true),
                _currentDisasterSingletonEntity = system.GetSingletonEntity<CurrentDisasterSingleton>(),
                _disastersConfigRO =  GameStateSystems.GameState.DisastersConfig,
                _previousFrameElapsedTime = sessionTime.previousFrameElapsedTime,
                _dayCycleLength = settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength,
                _elapsedTime = sessionTime.elapsedTime
            };
        }
        
        public float ElapsedTime => _elapsedTime;
        public float DayCycleLength => _dayCycleLength;

        /// <summary>
        /// Compares the type of the disaster currently stored in the singleton.
        /// </summary>
        public bool IsCurrentDisaster(DisasterType type)
        {
            return _currentDisasterSingletonDataRO[_currentDisasterSingletonEntity].type == type;
        }
        
        /// <summary>
        /// Looks up the config entry by the index stored in the singleton and repeats the same end
        /// test DisastersSystem runs for this frame's time window.
        /// </summary>
        public bool ShouldEndThisFrame()
        {
            var currentDisasterData = _currentDisasterSingletonDataRO[_currentDisasterSingletonEntity];
            return _disastersConfigRO.disasters[currentDisasterData.disasterIndex].ShouldEnd(_elapsedTime, _previousFrameElapsedTime);
        }

        /// <summary>
        /// The day number is elapsed time divided by day length, truncated. Example: with length
        /// 120, previous 239.5 gives day 1 and elapsed 240.2 gives day 2, so the result is true. If
        /// time decreases, the result is false.
        /// </summary>
        public bool IsDayStart()
        {
            var previousDayNumber = (int)(_previousFrameElapsedTime / _dayCycleLength);
            var dayNumber         = (int)(_elapsedTime / _dayCycleLength);

            return (previousDayNumber != dayNumber) && dayNumber > previousDayNumber;
        }
    }
}
