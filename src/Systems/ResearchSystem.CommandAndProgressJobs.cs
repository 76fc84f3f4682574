/*
 * Runs the research side of the simulation as Burst jobs over shared native containers owned by
 * ResearchSystem. A command job handles cancel or start requests that arrive as singleton
 * commands, refunding or charging resources through a change tracker placed between resource begin
 * and end steps. A speed job derives research speed from the number of doctor workers. A progress
 * job advances the current research over time; when progress reaches 1 it records the research as
 * complete, raises the affects flag and queues a notification. UpdateAffectsData owns the
 * persistent collections that CleanAffectsDataJob resets, and each of the three Schedule methods
 * chains its job between reading and registering the write dependency on
 * ResearchContainerSingleton.
 */
using System;
using System.Linq;
using Audio;
using Components;
using Components.Commands;
using Components.Commands.ResearchCommands;
using Components.SharedContainerSingletons;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using Components.SingletonComponents;
using Components.Structs;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Structs;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;

namespace Systems
{
    public partial class ResearchSystem : SystemBaseSimulation
    {
        #region job structs

        /// <summary>
        /// Bundles the persistent collections that carry research effect updates between jobs. The
        /// system holds one instance as _updateAffectsData, and it must be disposed exactly once,
        /// either directly or through the job-handle overload.
        /// </summary>
        private struct UpdateAffectsData : INativeDisposable
        {
            /// <summary>
            /// Flag that effect processing reads. CleanAffectsDataJob sets it to its force value,
            /// and UpdateResearchProgressJob sets it true when a research completes.
            /// </summary>
            public NativeReference<bool>                                     UpdateAffects;
            public NativeParallelHashSet<int>                                AffectedObjects;
            public NativeParallelHashSet<int>                                UpdateTowerModifyMap;
            public NativeParallelHashSet<int>                                UpdateFogAffectModifyMap;
            public NativeParallelHashSet<int>                                UpdateFoodConsumingModifyMap;
            public NativeParallelHashMap<int, HealthBaseData>                UpdateHealthObjectIds;
            public NativeParallelHashMap<int, ResourceSourceBaseData>        UpdateResourceObjectIds;
            public NativeParallelHashMap<int, float>                         UpdateAnimationMap;

            /// <summary>
            /// Returns true as soon as any listed container has been allocated, so a default
            /// instance can be told apart from a built one.
            /// </summary>
            public bool IsCreated => UpdateAffects.IsCreated || AffectedObjects.IsCreated ||
                                     UpdateTowerModifyMap.IsCreated || UpdateFogAffectModifyMap.IsCreated ||
                                     UpdateHealthObjectIds.IsCreated || UpdateResourceObjectIds.IsCreated || UpdateFoodConsumingModifyMap.IsCreated;

            /// <summary>
            /// prefabCount is only the starting capacity of each set and map, and they can still
            /// grow past it. The flag starts false, so no effect pass is requested until something
            /// raises it.
            /// </summary>
            public UpdateAffectsData(int prefabCount)
            {
                UpdateAffects = new NativeReference<bool>(Allocator.Persistent);
                AffectedObjects = new NativeParallelHashSet<int>(prefabCount, Allocator.Persistent);
                UpdateTowerModifyMap = new NativeParallelHashSet<int>(prefabCount, Allocator.Persistent);
                UpdateFogAffectModifyMap = new NativeParallelHashSet<int>(prefabCount, Allocator.Persistent);
                UpdateFoodConsumingModifyMap = new NativeParallelHashSet<int>(prefabCount, Allocator.Persistent);
                UpdateHealthObjectIds = new NativeParallelHashMap<int, HealthBaseData>(prefabCount, Allocator.Persistent);
                UpdateResourceObjectIds = new NativeParallelHashMap<int, ResourceSourceBaseData>(prefabCount, Allocator.Persistent);
                UpdateAnimationMap = new NativeParallelHashMap<int, float>(prefabCount, Allocator.Persistent);
                UpdateAffects.Value = false;
            }

            /// <summary>
            /// Frees every container immediately, so it must not be called while a scheduled job
            /// still uses them.
            /// </summary>
            public void Dispose()
            {
                UpdateAffects.Dispose();
                AffectedObjects.Dispose();
                UpdateTowerModifyMap.Dispose();
                UpdateFogAffectModifyMap.Dispose();
                UpdateFoodConsumingModifyMap.Dispose();
                UpdateHealthObjectIds.Dispose();
                UpdateResourceObjectIds.Dispose();
                UpdateAnimationMap.Dispose();
            }
            /// <summary>
            /// Chains the disposals so each one waits on the previous one. The returned handle
            /// completes only after every container is freed, and no job scheduled after it may
            /// touch them.
            /// </summary>
            public JobHandle Dispose(JobHandle inputDeps)
            {
                inputDeps = UpdateAffects.Dispose(inputDeps);
                inputDeps = AffectedObjects.Dispose(inputDeps);
                inputDeps = UpdateTowerModifyMap.Dispose(inputDeps);
                inputDeps = UpdateFogAffectModifyMap.Dispose(inputDeps);
                inputDeps = UpdateFoodConsumingModifyMap.Dispose(inputDeps);
                inputDeps = UpdateHealthObjectIds.Dispose(inputDeps);
                inputDeps = UpdateAnimationMap.Dispose(inputDeps);
                
                return UpdateResourceObjectIds.Dispose(inputDeps);
            }
        }

        [BurstCompile]
        private struct ProcessResearchCommandJob : IJob
        {
            /// <summary>
            /// Set when a CloseResearchCommand singleton exists. Execute checks it before
            /// _runResearchId, so a frame that carries both commands only cancels.
            /// </summary>
            [ReadOnly] private bool                                     _closeResearch;
            /// <summary>
            /// Parameter of RunResearchCommand, or -1 when no such command exists. Any negative
            /// value means there is no start request.
            /// </summary>
            [ReadOnly] private int                                      _runResearchId;
            [ReadOnly] private NativeParallelHashMap<int, ResearchSetting>      _researchSettingMap;

                       private GameStateArchetypesStorage               _gameStateArchetypesStorage;
                       private NativeReference<int>                     _currentResearchId;
                       private NativeReference<float>                   _researchProgress;
                       /// <summary>
                       /// Execute reads the tracker once into a local copy, changes that copy, and
                       /// writes it back at the end.
                       /// </summary>
                       private NativeReference<ResourcesChangeTracker>  _resourcesTracker;
            [WriteOnly] private EntityCommandBuffer                     _ecb;

            #region schedule
            
            public static JobHandle Schedule(ResearchSystem system, EntityCommandBuffer ecb, JobHandle jobHandle)
            {
                var researchContainer = system.GetSingleton<ResearchContainerSingleton>().Container;
                
                var job = new ProcessResearchCommandJob
                {
                    _closeResearch = system.HasSingleton<CloseResearchCommand>(),
                    _runResearchId = system.HasSingleton<RunResearchCommand>() ? system.GetSingletonComponent<RunResearchCommand, CommandParameterData>().parameter : -1,
                    _researchSettingMap = researchContainer.ResearchSettingMap,

                    _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _resourcesTracker = system._resourcesContainer,
                    
                    _currentResearchId = researchContainer.CurrentResearchId,
                    _researchProgress = researchContainer.ResearchProgress,
                    
                    _ecb = ecb
                };
                           
                // The order matters: wait for earlier writers of the research container, open the
                // resource update, run the command, close the resource update with the same
                // command buffer, then publish the final handle as the container's new write
                // dependency.
                jobHandle = system.GetWriteDependency<ResearchContainerSingleton>(jobHandle);
                jobHandle = ResourceUtility.ScheduleBeginUpdateResource(system, system._resourcesContainer, jobHandle);
                jobHandle = job.Schedule(jobHandle);
                jobHandle = ResourceUtility.ScheduleEndUpdateResource(system, system._resourcesContainer, ecb, jobHandle);
                system.AddWriteDependency<ResearchContainerSingleton>(jobHandle);

                return jobHandle;
            }
            
            #endregion
            
            public void Execute()
            {
                var resourcesTracker = _resourcesTracker.Value;
                // Id before the command runs; it is compared afterwards to see whether the command
                // changed the active research.
                var researchId = _currentResearchId.Value;

                if (_closeResearch)
                {
                    CloseResearch(ref resourcesTracker);
                }
                else if (_runResearchId >= 0)
                {
                    RunResearch(ref resourcesTracker);
                }

                // Progress is reset when the command cancelled or started a research, so a started
                // research always begins from zero. A rejected command keeps the current progress.
                if (_currentResearchId.Value != researchId)
                    _researchProgress.Value = 0;
                // Writes the possibly changed tracker back. A rejected start has already restored
                // its local copy, so in that case the original value is written.
                _resourcesTracker.Value = resourcesTracker;
                // These three update tasks are queued on every run of the job, whether or not a
                // command changed anything.
                _gameStateArchetypesStorage.UpdateGameState(_ecb, GameStateUpdateTaskType.Resources);
                _gameStateArchetypesStorage.UpdateGameState(_ecb, GameStateUpdateTaskType.Researches);
                _gameStateArchetypesStorage.UpdateGameState(_ecb, GameStateUpdateTaskType.ResearchesProgress);
            }

            private void CloseResearch(ref ResourcesChangeTracker resourcesTracker)
            {
                // A cancel with no active research does nothing to resources or progress.
                if (_currentResearchId.Value < 0)
                {
                    Debug.LogError("No one active research, but has command.");
                    return;
                }

                var researchProgress = _researchProgress.Value;
                // The refund is half the share of the price already researched plus the whole
                // share not yet researched. With progress 0.4 the factors are 0.2 and 0.6, so 0.8
                // of the price comes back before each part is rounded; at progress 0 the full
                // price returns.
                var price = _researchSettingMap[_currentResearchId.Value].price;
                PriceBaseData returnPrice = default;
                returnPrice += price.MultiplyWithFloorRounding(researchProgress * 0.5f);
                returnPrice += price.MultiplyWithFloorRounding(1f - researchProgress);
                
                resourcesTracker.AddToCurrent(returnPrice);
                // -1 marks that no research is active. Execute then sees a changed id and sets
                // progress to zero.
                _currentResearchId.Value = -1;
            }

            private void RunResearch(ref ResourcesChangeTracker resourcesTracker)
            {
                // Switching is only allowed while the current research has not advanced; a
                // research that has started must be cancelled first.
                if (_currentResearchId.Value >= 0 && _researchProgress.Value > 0.0f)
                {
                    Debug.LogError($"Try run research '{_runResearchId}', but current research '{_currentResearchId.Value}'.");
                    return;
                }

                PriceBaseData price;
                // Copy taken before the refund so that a failed resource check can undo it.
                var resourcesBeforeRefund = resourcesTracker;
                
                // A research that is selected but not started is swapped out by refunding its full
                // price first. Example: current price 50, new price 80, resources 40. The refund
                // gives 90, the check passes, and 10 remain after spending.
                if (_currentResearchId.Value >= 0)
                {
                    price = _researchSettingMap[_currentResearchId.Value].price;
                    resourcesTracker.AddToCurrent(price);
                }

                // The requested research's price is checked against resources that already include
                // any refund.
                price = _researchSettingMap[_runResearchId].price;
                // When resources are short, the refund above is taken back and the current id
                // stays unchanged.
                if (!resourcesTracker.Enough(price))
                {
                    Debug.LogError($"Try run research '{_runResearchId}', but resources is not enough.");
                    resourcesTracker = resourcesBeforeRefund;
                    return;
                }

                resourcesTracker.SpentCurrent(price);
                _currentResearchId.Value = _runResearchId;
            }
        }

        [BurstCompile]
        private struct CleanAffectsDataJob : IJob
        {
            /// <summary>
            /// When true, the clean step leaves the affects flag raised, which requests an effect
            /// pass even when no research has just finished.
            /// </summary>
            [ReadOnly] private bool                                         _forceUpdate;
                       private NativeReference<bool>                        _updateAffects;
                       private NativeParallelHashSet<int>                   _affectedObjects;
                       private NativeParallelHashSet<int>                   _updateTowerModifyMap;
                       private NativeParallelHashSet<int>                   _updateFogAffectModifyMap;
                       private NativeParallelHashSet<int>                   _updateFoodConsumingModifyMap;
                       private NativeParallelHashMap<int, HealthBaseData>       _updateHealthObjectIds;
                       private NativeParallelHashMap<int, ResourceSourceBaseData> _updateResourceObjectIds;
                       private NativeParallelHashMap<int, float>                _updateAnimationMap;
                       private NativeParallelHashMap<int, UnitSkillType>        _unitSkillApply;
                       private NativeParallelHashMap<int, float>                _healerSkillApply;

            /// <summary>
            /// Only builds the job; the caller schedules it and handles its dependencies. The two
            /// skill-apply maps are system fields outside UpdateAffectsData, but they are cleared
            /// together with it.
            /// </summary>
            public static CleanAffectsDataJob GetJob(ResearchSystem system, bool forceUpdate = false)
            {
                return new CleanAffectsDataJob
                {
                    _forceUpdate = forceUpdate,
                    _updateAffects = system._updateAffectsData.UpdateAffects,
                    _affectedObjects = system._updateAffectsData.AffectedObjects,
                    _updateTowerModifyMap = system._updateAffectsData.UpdateTowerModifyMap,
                    _updateFogAffectModifyMap = system._updateAffectsData.UpdateFogAffectModifyMap,
                    _updateFoodConsumingModifyMap = system._updateAffectsData.UpdateFoodConsumingModifyMap,
                    _updateHealthObjectIds = system._updateAffectsData.UpdateHealthObjectIds,
                    _updateResourceObjectIds = system._updateAffectsData.UpdateResourceObjectIds,
                    _updateAnimationMap = system._updateAffectsData.UpdateAnimationMap,
                    _unitSkillApply = system._unitSkillApply,
                    _healerSkillApply = system._healerSkillApply
                };
            }

            public void Execute()
            {
                _updateAffects.Value = _forceUpdate;
                _affectedObjects.Clear();
                _updateTowerModifyMap.Clear();
                _updateFogAffectModifyMap.Clear();
                _updateHealthObjectIds.Clear();
                _updateResourceObjectIds.Clear();
                _updateAnimationMap.Clear();
                _updateFoodConsumingModifyMap.Clear();
                _unitSkillApply.Clear();
                _healerSkillApply.Clear();
            }
        }

        [BurstCompile]
        private struct UpdateResearchSpeedJob : IJob
        {
            /// <summary>
            /// Value from the mission difficulty's research config: the speed gained per unit of
            /// producer performance.
            /// </summary>
            [ReadOnly] private float                    _producerSpeed;
            [ReadOnly] private float                    _producerPerformance;
                       /// <summary>
                       /// Kept across runs and holds the performance seen last time, so Execute can
                       /// detect a change.
                       /// </summary>
                       private NativeReference<float>   _producerPerformanceRef;

                       private GameStateArchetypesStorage _gameStateArchetypesStorage;
            [WriteOnly] private NativeReference<float>  _researchSpeed;
            [WriteOnly] private EntityCommandBuffer     _ecb;
 
            /// <summary>
            /// Reads the settings and the worker count on the main thread while building the job,
            /// so the job works with values fixed at scheduling time.
            /// </summary>
            private static UpdateResearchSpeedJob GetJob(ResearchSystem system, EntityCommandBuffer ecb, NativeReference<float> currentProducerPerformance)
            {
                var settingSingleton = system.GetSingleton<CurrentSettingsSingleton>();
                var researchContainer = system.GetSingleton<ResearchContainerSingleton>().Container;
                var producerPerformance = 0.0f;

                if (!system._researchProducerQuery.IsEmpty)
                {
                    // Performance is the Doctor worker count, taken only when a research producer
                    // exists and the worker count collection is not empty; otherwise it stays 0.
                    producerPerformance = GameState.WorkersCountByTypes.Count() > 0 ? GameState.WorkersCountByTypes[(byte)CitizenType.Doctor] : 0;
                }
                
                return new UpdateResearchSpeedJob
                {
                    _producerSpeed = settingSingleton.missionDifficultyConfiguration.researchConfig.producerSpeed,
                    _producerPerformance = producerPerformance,
                    _researchSpeed = researchContainer.ResearchSpeed,
                    _producerPerformanceRef = currentProducerPerformance,
                    
                    _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _ecb = ecb
                };
            }

            #region Schedule
            
            /// <summary>
            /// The caller passes in currentProducerPerformance so that its value survives between
            /// frames.
            /// </summary>
            public static JobHandle Schedule(ResearchSystem system, JobHandle jobHandle, EntityCommandBuffer ecb, NativeReference<float> currentProducerPerformance)
            {    
                jobHandle = system.GetWriteDependency<ResearchContainerSingleton>(jobHandle);
                jobHandle = GetJob(system, ecb, currentProducerPerformance).Schedule(jobHandle);
                system.AddWriteDependency<ResearchContainerSingleton>(jobHandle);

                return jobHandle;
            }
            
            #endregion
            
            public void Execute()
            {
                // speed = producerSpeed * performance + 1, so research still runs at the base
                // speed of 1 with no doctors. With producerSpeed 0.1 and 5 doctors the speed is
                // 1.5.
                _researchSpeed.Value = math.mad(_producerSpeed, _producerPerformance, 1f);
                // The Researches state is refreshed only when performance has changed, not on
                // every frame.
                if (_producerPerformanceRef.Value != _producerPerformance)
                {
                    _producerPerformanceRef.Value = _producerPerformance;
                    _gameStateArchetypesStorage.UpdateGameState(_ecb, GameStateUpdateTaskType.Researches);
                }
            }
        }

        [BurstCompile]
        private struct UpdateResearchProgressJob : IJob
        {
            /// <summary>
            /// Frame delta time, captured when the job is scheduled.
            /// </summary>
            [ReadOnly] private float                                        _deltaTime;
            [ReadOnly] private NativeReference<float>                       _researchSpeed;
            [ReadOnly] private NativeParallelHashMap<int, ResearchSetting>  _researchSettingMap;
            [WriteOnly] private NativeReference<bool>                       _updateAffects;
            [WriteOnly]private NativeParallelHashSet<int>                   _completeResearches;
                       private NativeReference<int>                         _currentResearchId;
                       private NativeReference<float>                       _researchProgress;

                       private GameStateArchetypesStorage _gameStateArchetypesStorage;
            [WriteOnly] private EntityCommandBuffer _ecb;
            
            #region Schedule
            
            public static JobHandle Schedule(ResearchSystem system, EntityCommandBuffer ecb, JobHandle jobHandle)
            {
                var researchContainer = system.GetSingleton<ResearchContainerSingleton>().Container;
                
                var job = new UpdateResearchProgressJob
                {
                    _deltaTime = system.Time.DeltaTime,
                    _researchSpeed = researchContainer.ResearchSpeed,
                    _researchSettingMap = researchContainer.ResearchSettingMap,
                    _updateAffects = system._updateAffectsData.UpdateAffects,
                    _completeResearches = researchContainer.CompleteResearches,

                    _currentResearchId = researchContainer.CurrentResearchId,
                    _researchProgress = researchContainer.ResearchProgress,
                    
                    _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _ecb = ecb
                };

                // Same dependency pattern as the command job, but without the resource begin and
                // end steps.
                jobHandle = system.GetWriteDependency<ResearchContainerSingleton>(jobHandle);
                jobHandle = job.Schedule(jobHandle);
                system.AddWriteDependency<ResearchContainerSingleton>(jobHandle);
                
                return jobHandle;
            }
            
            #endregion
            
            public void Execute()
            {
                // Only ids above zero are advanced; negative ids mean nothing is running.
                if (_currentResearchId.Value <= 0)
                    return;

                // An id with no settings entry clears the research here instead of failing on the
                // map lookup below.
                if (!CheckSettings())
                    return;

                var researchSetting = _researchSettingMap[_currentResearchId.Value];
                // Progress grows by speed * deltaTime / researchTime on each run. With speed 1.5,
                // researchTime 60 and a 0.02 s frame, progress rises by 0.0005, so the research
                // completes after about 40 seconds.
                _researchProgress.Value += _researchSpeed.Value * _deltaTime / researchSetting.researchTime;
                _gameStateArchetypesStorage.UpdateGameState(_ecb, GameStateUpdateTaskType.ResearchesProgress);

                // Below 1, only the progress state is refreshed.
                if (_researchProgress.Value < 1f)
                    return;

                // On completion the code raises the affects flag so effects get processed, adds
                // the id to the completed set (adding it again still leaves one entry), refreshes
                // research state and queues a notification.
                _updateAffects.Value = true;
                _completeResearches.Add(_currentResearchId.Value);
                _gameStateArchetypesStorage.UpdateGameState(_ecb, GameStateUpdateTaskType.Researches);

                // The sound is requested through a new entity carrying a
                // PlayNotificationAudioTask, which is created when the command buffer plays back.
                _ecb.AddComponent(_ecb.CreateEntity(), new PlayNotificationAudioTask
                {
                    audioEventTypeType = NotificationAudioEventType.ResearchComplete
                });
                DropCurrentProgress();
            }
            
            /// <summary>
            /// Returns false and drops the current research when its id has no settings entry.
            /// </summary>
            private bool CheckSettings()
            {
                if (_researchSettingMap.ContainsKey(_currentResearchId.Value))
                    return true;
                
                Debug.LogError($"Missing research settings for '{_currentResearchId.Value}'.");
                DropCurrentProgress();
                return false;
            }
            
            /// <summary>
            /// Sets both values to -1. The next research started gets progress 0 from
            /// ProcessResearchCommandJob, because its id differs from -1.
            /// </summary>
            private void DropCurrentProgress()
            {
                _currentResearchId.Value = -1;
                _researchProgress.Value = -1;
            }
        }

        [BurstCompile]
        private partial struct ProcessResearchEffectsJob : IJob
        {
            [ReadOnly] private MarketSettingSingleton                       _resourceExchangeRateSingleton;
            [ReadOnly] private CitizensLifecycleSingleton                   _citizensLifecycleSingleton;
            [ReadOnly] private GlobalDiseaseSingleton                       _globalDiseaseSingleton;
            [ReadOnly] private GlobalDiseaseSpeedSingleton                  _globalDiseaseSpeedSingleton;
            [ReadOnly] private Entity                                       _resourceExchangeSingletonEntity;
            [ReadOnly] private Entity                                       _citizensLifecycleSingletonEntity;
            [ReadOnly] private Entity                                       _globalDiseaseSingletonEntity;
            [ReadOnly] private Entity                                       _globalDiseaseSpeedSingletonEntity;
            [ReadOnly] private Entity                                       _spellSettingSingletonEntity;
            [ReadOnly] private float                                        _defaultAirshipTime;
            [ReadOnly] private AllResourcesExchangeRates                    _defaultExchangeRates;
            [ReadOnly] private CitizensLifecycleModify                      _defaultCitizensLifecycle;
            [ReadOnly] private SpellsSettingSingleton                       _defaultSpellsSettings;
            /// <summary>
            /// The same flag that CleanAffectsDataJob and UpdateResearchProgressJob write; this job
            /// only reads it.
            /// </summary>
            [ReadOnly] private NativeReference<bool>                        _updateAffects;
            [ReadOnly] private NativeParallelHashMap<int, Entity>           _prefabMap;
            [ReadOnly] private NativeParallelHashSet<int>                   _doneResearches;
            /// <summary>
            /// Each effect map is a multi-hash map, so one int key can hold several effects of that
            /// kind.
            /// </summary>
            [ReadOnly] private NativeParallelMultiHashMap<int, UnlockObjectResearchEffect>      _unlockEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, ResourceExchangeEffect>          _resourceExchangeEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, AirShipFlightTimeEffect>         _airshipTimeEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, OilTrapResearch>                 _oilTrapResearchMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, CitizensLifecycleEffect>         _citizensLifecycleEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, DiseaseEffect>                   _diseaseEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, DiseaseSpeedEffect>              _diseaseSpeedEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, ResearchSpellEffect>             _spellEffectEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, BuildingAffectEffect>            _foodConsumingEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, UnitSkillResearch>               _unitSkillResearchMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, HealSkillResearch>               _healerSkillResearchMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, ProjectileRadiusResearch>        _projectileRadiusResearchMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, HealthResearchEffect>            _healthEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, UnitResearchEffect>              _unitEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, ProducerResearchEffect>          _producerEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, ResourceSourceEffect>            _resourceSourceEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, AffectFogEffect>                 _affectFogEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, MoveSpeedEffect>                 _moveSpeedEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, TowerUnitEffect>                 _towerUnitEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, UnitTrainingTimeEffect>          _unitTrainingTimeEffectMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, ManaSpawnResearch>               _manaSpawnEffectMap;
            [ReadOnly] private ComponentDataFromEntity<ResearchObjectLock>  _researchObjectLock;
            [WriteOnly] private NativeParallelHashSet<int>                  _affectedObjects;
            [WriteOnly] private EntityCommandBuffer                         _ecb;
            [WriteOnly] private bool                                        _oilTrapSingletonExist;
        }

        #endregion
    }
}
