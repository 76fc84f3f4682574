/*
 * Drains the food stock for citizens on a timed eat tick, turns the unfed surplus hungry or feeds
 * citizens already hungry, and kills hungry citizens whose time has run out. On an eat tick the
 * jobs run as a chain: CalculateRequiredFoodJob sums each consumer's demand,
 * CalculateResourceChangesJob takes that demand from the tracked food and stores a signed count of
 * consumers to make hungry, and ProcessCitizensToHungryJob tags that many not-hungry consumers
 * with Hungry. ProcessHungryCitizensJob runs on every update that passes the early checks, feeding
 * hungry citizens when the count is negative or killing those past their end time.
 * ProcessFirstDeathInDay then turns the death counters into at most one warning of each kind per
 * game day. Persistent native containers carry values from job to job, and each job depends on the
 * one before it through Dependency.
 */
using Attributes;
using Audio;
using Components;
using Components.RawComponents;
using Components.RawComponents.UIComponents;
using Components.SingletonComponents;
using Components.SystemStateComponents;
using static ScriptableObjectDefinitions.MissionConfiguration;
using Systems.ComponentSystemGroups;
using Systems.IndicatorsSystems;
using UI.HelpersStorage;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Utility;
using Utility.EntityCommands;
using Utility.EnumsStorage;
using Utility.NativeContainers;

namespace Systems
{
    [UpdateInGroup(typeof(ResourceDeliveryGroup))]
    [FactionSystem(GameFaction.Default)]
    [UpdateBefore(typeof(ResourceStacksSystem))]
    [UpdateAfter(typeof(Systems.WorkersDeliverySystems.WorkersDeliverySystem))]
    public class FoodConsumingSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Citizens that are not pending destroy, not enemies and not dead; RequireForUpdate on
        /// this query keeps the system from updating while no consumer exists.
        /// </summary>
        private EntityQuery _allFoodConsumers;
        /// <summary>
        /// Same filter as _allFoodConsumers but without Hungry, so it and _hungryCitizens split
        /// that set in two and their counts add up to the full count.
        /// </summary>
        private EntityQuery _notHungryConsumers;
        private EntityQuery _hungryCitizens;

        /// <summary>
        /// Signed result of an eat tick: a positive value is how many not-hungry consumers become
        /// hungry, a negative value is how many hungry citizens get fed.
        /// </summary>
        private NativeReference<int> _countToHungry;
        private NativeReference<ResourcesChangeTracker> _resourcesContainer;
        /// <summary>
        /// Fractional food demand of the current tick; it is rounded up only when compared with the
        /// stock.
        /// </summary>
        private NativeFloatCounter _requiredForConsumeCount;
        /// <summary>
        /// Units and root units already given a hunger time on the current eat tick; it is emptied
        /// once per tick before ProcessCitizensToHungryJob fills it.
        /// </summary>
        private NativeParallelHashSet<Entity> _processedRootUnitsToHunger;
        /// <summary>
        /// Hunger deaths counted during one update, read and reset to zero by
        /// ProcessFirstDeathInDay.
        /// </summary>
        private NativeCounter _unitDeaths;
        private NativeCounter _citizenDeaths;
        /// <summary>
        /// Day of the last hunger message, x for citizens and y for units; the starting value of -1
        /// in both lets a death on day 0 still produce a message.
        /// </summary>
        private NativeReference<int2> _lastMessageDay;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // Every container uses the persistent allocator because it lives for the whole system
            // lifetime and is disposed in OnDestroy.
            _resourcesContainer = new NativeReference<ResourcesChangeTracker>(Allocator.Persistent);
            _countToHungry = new NativeReference<int>(Allocator.Persistent);
            _requiredForConsumeCount = new NativeFloatCounter(Allocator.Persistent);
            _unitDeaths = new NativeCounter(Allocator.Persistent);
            _citizenDeaths = new NativeCounter(Allocator.Persistent);
            _lastMessageDay = new NativeReference<int2>(Allocator.Persistent)
            {
                Value = -1
            };
            // Starts with room for 10 entities; CalculateResourceChangesJob raises the capacity to
            // the tick's hungry target before any entity is added.
            _processedRootUnitsToHunger = new NativeParallelHashSet<Entity>(10, Allocator.Persistent);
            PrepareQueries();
            // Updates are skipped until all these singletons exist and at least one food consumer
            // matches.
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<FoodConsumingTickSingleton>();
            RequireSingletonForUpdate<CurrentFood>();
            RequireForUpdate(_allFoodConsumers);
        }

        private void PrepareQueries()
        {
            _allFoodConsumers = GetEntityQuery(new EntityQueryDesc()
                {
                    All = new[]
                    {
                        ComponentType.ReadOnly<Citizen>()
                    },
                    None = new[]
                    {
                        ComponentType.ReadOnly<DelayedDestroy>(),
                        ComponentType.ReadOnly<Enemy>(),
                        ComponentType.ReadOnly<Dead>()
                    }
                }
            );
            _notHungryConsumers = GetEntityQuery(new EntityQueryDesc()
                {
                    All = new[]
                    {
                        ComponentType.ReadOnly<Citizen>()
                    },
                    None = new[]
                    {
                        ComponentType.ReadOnly<DelayedDestroy>(),
                        ComponentType.ReadOnly<Hungry>(),
                        ComponentType.ReadOnly<Enemy>(),
                        ComponentType.ReadOnly<Dead>()
                    }
                }
            );
            _hungryCitizens = GetEntityQuery(new EntityQueryDesc()
                {
                    All = new[]
                    {
                        ComponentType.ReadOnly<Citizen>(),
                        ComponentType.ReadOnly<Hungry>()
                    },
                    None = new[]
                    {
                        ComponentType.ReadOnly<DelayedDestroy>(),
                        ComponentType.ReadOnly<Enemy>(),
                        ComponentType.ReadOnly<Dead>()
                    }
                }
            );
        }

        protected override void OnStartRunning()
        {
            //if sandbox, check cheat
            CurrentSettingsSingleton missionConfiguration = this.GetSingleton<CurrentSettingsSingleton>();
            // In a sandbox mission with the removeHunger cheat the system turns itself off when it
            // starts, so no food is eaten and nobody gets hungry or starves.
            if (missionConfiguration.missionConfiguration.type == MissionType.Sandbox
                && missionConfiguration.sandboxOverride is {cheats: {removeHunger: true}})
            {
                Enabled = false;
                return;
            }
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            // Each container is disposed only if it was created.
            if (_countToHungry.IsCreated)
            {
                _countToHungry.Dispose();
            }

            if (_requiredForConsumeCount.IsCreated)
            {
                _requiredForConsumeCount.Dispose();
            }

            if (_resourcesContainer.IsCreated)
            {
                _resourcesContainer.Dispose();
            }

            if (_unitDeaths.IsCreated)
            {
                _unitDeaths.Dispose();
            }

            if (_citizenDeaths.IsCreated)
            {
                _citizenDeaths.Dispose();
            }

            if (_lastMessageDay.IsCreated)
            {
                _lastMessageDay.Dispose();
            }

            if (_processedRootUnitsToHunger.IsCreated)
            {
                _processedRootUnitsToHunger.Dispose();
            }

            // Restores Enabled if it had been switched off, as the sandbox cheat in OnStartRunning
            // does.
            if (!Enabled)
            {
                Enabled = true;
            }
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            if (!Enabled)
            {
                return;
            }

            var elapsedTime = GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;
            CurrentSettingsSingleton missionConfiguration = this.GetSingleton<CurrentSettingsSingleton>();
            // A base consumption of zero stops all hunger processing for this update; it also
            // keeps CalculateCountToHungry from dividing by zero, since that division uses this
            // same setting.
            if (missionConfiguration.missionDifficultyConfiguration.citizensLifecycleConfig.consumeFoodCountPerTick == 0f)
            {
                return;
            }

            // The serial buffer feeds the single-threaded jobs and the parallel writer feeds
            // ProcessHungryCitizensJob; their commands are deferred, so every query in this update
            // still sees the entities as they were when it started.
            EntityCommandBuffer buffer = ChangeCommandBuffer;
            EntityCommandBuffer.ParallelWriter parallelBuffer = ChangeCommandBuffer.AsParallelWriter();

            // Has the side effect of moving the tick time forward when it returns true, so it must
            // be called once per update.
            bool checkEatTick = CheckEatTick(missionConfiguration, elapsedTime);

            if (checkEatTick)
            {
                // Counts ignore filters; because both queries exclude the same tags apart from
                // Hungry, the difference is the number of hungry consumers.
                int notHungryCount = _notHungryConsumers.CalculateEntityCountWithoutFiltering();
                int hungryCount = _allFoodConsumers.CalculateEntityCountWithoutFiltering() - notHungryCount;

                // Between the begin and end resource calls, CalculateResourceChangesJob edits the
                // Food value held in _resourcesContainer.
                Dependency = ResourceUtility.ScheduleBeginUpdateResource(this, _resourcesContainer, Dependency);
                Dependency = CalculateRequiredFoodJob.ScheduleParallel(this, _allFoodConsumers, _requiredForConsumeCount, Dependency);
                Dependency = CalculateResourceChangesJob.Schedule(_requiredForConsumeCount, missionConfiguration, _countToHungry, _resourcesContainer, _processedRootUnitsToHunger, hungryCount, ChangeCommandBuffer, Dependency);
                Dependency = ResourceUtility.ScheduleEndUpdateResource(this, _resourcesContainer, ChangeCommandBuffer, Dependency);

                // Scheduled after the food update so it reads the final _countToHungry; it runs
                // only on eat ticks.
                Dependency = ProcessCitizensToHungryJob.Schedule(this, _processedRootUnitsToHunger, buffer, _notHungryConsumers, _countToHungry,
                    missionConfiguration, elapsedTime, Dependency);
            }

            // Runs on every update so starving citizens die between ticks too; feeding through a
            // negative _countToHungry happens only when checkEatTick is true.
            Dependency = ProcessHungryCitizensJob.ScheduleParallel(this, _hungryCitizens, parallelBuffer, checkEatTick,
                _countToHungry, elapsedTime, _citizenDeaths, _unitDeaths, Dependency);
            
            // Turns this update's death counts into at most one notification of each kind per game
            // day.
            Dependency = ProcessFirstDeathInDay.Schedule(_lastMessageDay, _citizenDeaths, _unitDeaths, ChangeCommandBuffer, Dependency);
        }

        /// <summary>
        /// Fires once elapsed time passes tickTime and then moves tickTime forward by one interval
        /// only, e.g. tickTime 10, interval 5 and elapsed time 23 return true on three successive
        /// updates (tickTime becomes 15, 20, 25) and false on the fourth, so a large time jump is
        /// caught up one tick per update.
        /// </summary>
        private bool CheckEatTick(CurrentSettingsSingleton settings, float elapsedTime)
        {
            FoodConsumingTickSingleton eatTick = GetSingleton<FoodConsumingTickSingleton>();

            if (eatTick.tickTime < elapsedTime)
            {
                eatTick.tickTime += settings.missionDifficultyConfiguration.citizensLifecycleConfig.foodConsumingTick;
                SetSingleton(eatTick);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sums the food demand of every consumer into the shared float counter in parallel.
        /// </summary>
        [BurstCompile]
        public struct CalculateRequiredFoodJob : IJobEntityBatch
        {
            [WriteOnly]
            private NativeFloatCounter.ParallelWriter _requiredForConsumeCount;

            [ReadOnly]
            private ComponentTypeHandle<ParentBuildingState> _parentBuildingStateTypeHandleRO;

            [ReadOnly]
            private BufferFromEntity<FoodConsumingModifier> _foodConsumingModifierBufferRO;
            
            [ReadOnly]
            private float _baseConsumingValue;

            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery consumersQuery,
                NativeFloatCounter requiredForConsumeCount, JobHandle dependency)
            { 
                // Reset on the main thread before scheduling so the sum holds only this tick's
                // demand.
                requiredForConsumeCount.Count = 0;

                return new CalculateRequiredFoodJob()
                    {
                        _requiredForConsumeCount = requiredForConsumeCount.AsParallelWriter(),
                        _parentBuildingStateTypeHandleRO = system.GetComponentTypeHandle<ParentBuildingState>(true),
                        _foodConsumingModifierBufferRO = system.GetBufferFromEntity<FoodConsumingModifier>(true),
                        _baseConsumingValue = system.GetSingleton<CitizensLifecycleSingleton>().consumeFoodCountPerTick
                    }
                    .ScheduleParallel(consumersQuery, dependency);
            }

            public void Execute(ArchetypeChunk chunk, int chunkIndex)
            {
                // Only consumers with a parent building can have modifiers; other chunks add base
                // demand times entity count in a single increment.
                if (chunk.Has(_parentBuildingStateTypeHandleRO))
                {
                    var parentBuildingStates = chunk.GetNativeArray(_parentBuildingStateTypeHandleRO);
                    for (int i = 0; i < parentBuildingStates.Length; i++)
                    {
                        float consumingValue = _baseConsumingValue;
                    
                        // Modifier values add up as a fraction on top of 1: base 0.5 with
                        // modifiers 0.2 and 0.3 gives 0.5 × 1.5 = 0.75; a building without the
                        // buffer leaves the base value.
                        if (_foodConsumingModifierBufferRO.HasComponent(parentBuildingStates[i].value))
                        {
                            float value = 0;
                            var buffer = _foodConsumingModifierBufferRO[parentBuildingStates[i].value];
                            for (int j = 0; j < buffer.Length; j++)
                            {
                                value += buffer[j].Value;
                            }

                            consumingValue = _baseConsumingValue * (value + 1);
                        }

                        _requiredForConsumeCount.Increment(consumingValue);
                    }
                    return;
                }
                
                _requiredForConsumeCount.Increment(_baseConsumingValue * chunk.Count);
            }
        }

        /// <summary>
        /// Single-threaded: takes the demand from the food stock and turns any shortfall into a
        /// count of consumers to make hungry.
        /// </summary>
        [BurstCompile]
        private struct CalculateResourceChangesJob : IJob
        {
            private NativeParallelHashSet<Entity> _processedRootUnitsToHunger;
            private NativeReference<ResourcesChangeTracker> _resourcesContainer;
            private NativeReference<int> _countToHungry;
            private NativeFloatCounter _requiredForConsumeCount;
            private EntityCommandBuffer _changeBuffer;
            [ReadOnly]
            private float _baseConsumingValue;
            [ReadOnly]
            private int _countHungry;


            public static JobHandle Schedule(NativeFloatCounter requiredForConsumeCount,
                CurrentSettingsSingleton settings,
                NativeReference<int> countToHungry,
                NativeReference<ResourcesChangeTracker> resourceContainer,
                NativeParallelHashSet<Entity> processedRootUnitsToHunger,
                int countHungry,
                EntityCommandBuffer changeBuffer,
                JobHandle dependency)
            {
                // Reset on the main thread at schedule time, before the job writes the new count.
                countToHungry.Value = 0;

                return new CalculateResourceChangesJob()
                    {
                        _processedRootUnitsToHunger = processedRootUnitsToHunger,
                        _resourcesContainer = resourceContainer,
                        _countToHungry = countToHungry,
                        _requiredForConsumeCount = requiredForConsumeCount,
                        _changeBuffer = changeBuffer,
                        _baseConsumingValue = settings.missionDifficultyConfiguration.citizensLifecycleConfig.consumeFoodCountPerTick,
                        _countHungry = countHungry
                    }
                    .Schedule(dependency);
            }

            public void Execute()
            {
                ResourcesChangeTracker resources = _resourcesContainer.Value;
                // Demand is rounded up once for the whole population, so a demand of 10.2 takes 11
                // food.
                int foodToConsumeLeft = (int) math.ceil(_requiredForConsumeCount.Count);
                if (foodToConsumeLeft > resources.Food)
                {
                    // On a shortfall the stock is emptied and the unpaid rest stays in
                    // foodToConsumeLeft; the hunger audio, warning and dialogue entities are
                    // queued for later playback.
                    foodToConsumeLeft -= resources.Food;
                    resources.Food = 0;
                    _changeBuffer.AddComponent(_changeBuffer.CreateEntity(), new PlayNotificationAudioTask()
                    {
                        audioEventTypeType = NotificationAudioEventType.Hungry
                    });
                    _changeBuffer.AddComponent(_changeBuffer.CreateEntity(), new UIBridgeCommandPredefinedWarning()
                    {
                        messageType = PredefinedWarningMessageType.HungerInTheCity
                    });
                    _changeBuffer.AddComponent(_changeBuffer.CreateEntity(), new UIBridgeCommandCustomDialogueMessages()
                        {
                            messageType = PredefinedCustomDialogueMessageType.HungerInTheCity,
                            show = true,
                        }
                    );
                }
                else
                {
                    // Enough food: the full demand is paid and the hunger dialogue is hidden.
                    resources.Food -= foodToConsumeLeft;
                    foodToConsumeLeft = 0;
                    _changeBuffer.AddComponent(_changeBuffer.CreateEntity(), new UIBridgeCommandCustomDialogueMessages()
                        {
                            messageType = PredefinedCustomDialogueMessageType.HungerInTheCity,
                            show = false,
                        }
                    );
                }
                _countToHungry.Value = 0;
                // Called after the branch so foodToConsumeLeft is the unpaid rest, which is zero
                // when the stock covered everything.
                CalculateCountToHungry(foodToConsumeLeft);

                // Emptied on every tick, before ProcessCitizensToHungryJob adds to it, and sized
                // to the target count so those adds have room.
                _processedRootUnitsToHunger.Clear();
                if (_processedRootUnitsToHunger.Capacity < _countToHungry.Value)
                {
                    _processedRootUnitsToHunger.Capacity = _countToHungry.Value;
                }

                // The edited tracker is written back so the end-update step scheduled after this
                // job sees the new Food value.
                _resourcesContainer.Value = resources;
            }

            private void CalculateCountToHungry(int foodToConsumeLeft)
            {
                // Example: 6 unpaid food at base 0.5 means 12 unfed consumers; with 4 already
                // hungry the result is 8 more to make hungry, while no unpaid food with 3 hungry
                // gives -3, and ProcessHungryCitizensJob feeds 3 of them.
                _countToHungry.Value = (int) math.ceil(foodToConsumeLeft / _baseConsumingValue) - _countHungry;
            }
        }

        /// <summary>
        /// Scheduled single-threaded over not-hungry consumers; firstEntityIndex is the position in
        /// the whole query, so only the first _countToHungry consumers in query order become
        /// hungry.
        /// </summary>
        [BurstCompile]
        internal struct ProcessCitizensToHungryJob : IJobEntityBatchWithIndex
        {
            private NativeParallelHashSet<Entity> _processedRootUnitsToHunger;
            private ThreadRandom _random;
            [WriteOnly]
            private EntityCommandBuffer _commandBuffer;
            [ReadOnly]
            private ComponentDataFromEntity<Hungry> _hungryDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<UnitBase> _unitBaseDataRO;
            [ReadOnly]
            private ComponentTypeHandle<GhostCitizen> _ghostCitizenHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<UnitBase> _unitBaseHandleRO;
            [ReadOnly]
            private NativeReference<int> _countToHungry;
            [ReadOnly]
            private EntityTypeHandle _entitiesHandleRO;
            [ReadOnly]
            private float2 _hungryRange;
            [ReadOnly]
            private float _elapsedTime;
            

            public static JobHandle Schedule(SystemBase system, NativeParallelHashSet<Entity> processedRootUnitsToHunger, EntityCommandBuffer commandBuffer, EntityQuery notHungryConsumersQuery,
                NativeReference<int> countToHungry, CurrentSettingsSingleton settings, float elapsedTime, JobHandle dependency)
            {
                return new ProcessCitizensToHungryJob()
                    {
                        _processedRootUnitsToHunger = processedRootUnitsToHunger,
                        _commandBuffer = commandBuffer,
                        _hungryDataRO = system.GetComponentDataFromEntity<Hungry>(true),
                        _unitBaseDataRO = system.GetComponentDataFromEntity<UnitBase>(true),
                        _ghostCitizenHandleRO = system.GetComponentTypeHandle<GhostCitizen>(true),
                        _unitBaseHandleRO = system.GetComponentTypeHandle<UnitBase>(true),
                        _countToHungry = countToHungry,
                        _entitiesHandleRO = system.GetEntityTypeHandle(),
                        _hungryRange = settings.missionDifficultyConfiguration.citizensLifecycleConfig.hungryRange,
                        _elapsedTime = elapsedTime,
                        _random = system.GetSingleton<ThreadRandomSingleton>().Random
                    }
                    .Schedule(notHungryConsumersQuery, dependency);
            }

            public void Execute(ArchetypeChunk batchInChunk, int chunkIndex, int firstEntityIndex)
            {
                // The whole batch lies past the target count; a zero or negative count skips every
                // batch.
                if (firstEntityIndex >= _countToHungry.Value)
                {
                    return;
                }

                bool hasUnitBase = batchInChunk.Has(_unitBaseHandleRO);
                bool hasGhostCitizen = batchInChunk.Has(_ghostCitizenHandleRO);
                ref Random random = ref _random.GetRandomRef();

                var entities = batchInChunk.GetNativeArray(_entitiesHandleRO);
                var unitBaseData = batchInChunk.GetNativeArray(_unitBaseHandleRO);
                var ghostCitizenData = batchInChunk.GetNativeArray(_ghostCitizenHandleRO);

                var changeBufferCommands = new CommandBufferCommands(_commandBuffer);

                for (int i = 0; i < entities.Length; i++)
                {
                    if (firstEntityIndex + i >= _countToHungry.Value)
                        break;

                    float hungryTime;
                    if (hasUnitBase)
                    {
                        // Recording the unit lets ApplyHungry skip the root-unit draw for its
                        // ghost citizens on this tick; the unit's window is shifted by its
                        // hungryAddition, so range (10, 20) with addition (5, 5) draws between 15
                        // and 25.
                        _processedRootUnitsToHunger.Add(entities[i]);
                        hungryTime = random.NextFloat(_hungryRange.x + unitBaseData[i].value.Value.hungryAddition.x,
                            _hungryRange.y + unitBaseData[i].value.Value.hungryAddition.y);
                    }
                    else
                    {
                        hungryTime = random.NextFloat(_hungryRange.x, _hungryRange.y);
                    }


                    // Only ghost citizens pass a root unit; other citizens pass Entity.Null and
                    // always use their own hungryTime.
                    ApplyHungry(entities[i], hungryTime, hasGhostCitizen ? ghostCitizenData[i].rootUnit : Entity.Null, changeBufferCommands, ref random);
                }
            }

            /// <summary>
            /// Adds the hungry UI indicator and the Hungry component through the command buffer, so
            /// neither shows up in queries until playback.
            /// </summary>
            private void ApplyHungry(Entity citizenEntity, float hungryTime, Entity rootUnit, CommandBufferCommands changeBufferCommands, ref Random random)
            {
                IndicatorsUtility.AddUiIndicator(changeBufferCommands, UIIndicatorType.Hungry, citizenEntity);
                // mass hungry
                if (rootUnit != Entity.Null && _unitBaseDataRO.HasComponent(rootUnit)
                                            && !_processedRootUnitsToHunger.Contains(rootUnit)
                                            && !_hungryDataRO.HasComponent(rootUnit))
                {
                    var unitBase = _unitBaseDataRO[rootUnit];
                    changeBufferCommands.AddComponent(citizenEntity, new Hungry()
                    {
                        hungryEndTime = _elapsedTime + random.NextFloat(_hungryRange.x + unitBase.value.Value.hungryAddition.x,
                            _hungryRange.y + unitBase.value.Value.hungryAddition.y)
                    });
                    _processedRootUnitsToHunger.Add(rootUnit);
                    return;
                }

                changeBufferCommands.AddComponent(citizenEntity, new Hungry()
                {
                    hungryEndTime = _elapsedTime + hungryTime
                });
            }
        }

        /// <summary>
        /// Runs in parallel on every update over hungry citizens, feeding some of them on an eat
        /// tick with enough food and otherwise killing those whose hunger time has run out.
        /// </summary>
        [BurstCompile]
        internal struct ProcessHungryCitizensJob : IJobEntityBatchWithIndex
        {
            [WriteOnly]
            private EntityCommandBuffer.ParallelWriter _commandBufferParallel;
            [WriteOnly]
            NativeCounter.ParallelWriter _citizenDeaths;
            [WriteOnly]
            NativeCounter.ParallelWriter _unitDeaths;
            [ReadOnly]
            private EntityTypeHandle _entitiesHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<GhostCitizen> _ghostCitizenHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<InTraining> _inTrainingHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<Hungry> _hungryHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<Unit> _unityHandleRO;
            [ReadOnly]
            private NativeReference<int> _countToHungry;
            [ReadOnly]
            private float _elapsedTime;
            [ReadOnly]
            private bool _isEatTick;
            

            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery hungryCitizens, EntityCommandBuffer.ParallelWriter commandBufferParallel, bool isEatTick,
                NativeReference<int> countToHungry, float elapsedTime, NativeCounter citizenDeaths, NativeCounter unitDeaths, JobHandle dependency)
            {
                return new ProcessHungryCitizensJob()
                    {
                        _commandBufferParallel = commandBufferParallel,
                        _citizenDeaths = citizenDeaths.AsParallelWriter(),
                        _unitDeaths = unitDeaths.AsParallelWriter(),
                        _entitiesHandleRO = system.GetEntityTypeHandle(),
                        _ghostCitizenHandleRO = system.GetComponentTypeHandle<GhostCitizen>(true),
                        _inTrainingHandleRO = system.GetComponentTypeHandle<InTraining>(true),
                        _hungryHandleRO = system.GetComponentTypeHandle<Hungry>(true),
                        _unityHandleRO = system.GetComponentTypeHandle<Unit>(true),
                        _countToHungry = countToHungry,
                        _isEatTick = isEatTick,
                        _elapsedTime = elapsedTime,
                    }
                    .ScheduleParallel(hungryCitizens, dependency);
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex, int firstEntityIndex)
            {
                var entities = batchInChunk.GetNativeArray(_entitiesHandleRO);
                var hungryData = batchInChunk.GetNativeArray(_hungryHandleRO);
                bool hasUnit = batchInChunk.Has(_unityHandleRO);
                bool hasInTraining = batchInChunk.Has(_inTrainingHandleRO);
                bool hasGhostCitizen = batchInChunk.Has(_ghostCitizenHandleRO);

                var changeBufferParallelCommands = new CommandBufferParallelCommands(_commandBufferParallel, batchIndex);

                for (int i = 0; i < entities.Length; i++)
                {
                    // With a negative count the first |count| hungry citizens in query order lose
                    // Hungry and their indicator, e.g. -3 feeds indices 0, 1 and 2; citizens made
                    // hungry in this update are not yet in the query because their Hungry is still
                    // in the command buffer.
                    if (_isEatTick && _countToHungry.Value < 0 && firstEntityIndex + i < math.abs(_countToHungry.Value))
                    {
                        IndicatorsUtility.RemoveUiIndicator(changeBufferParallelCommands, UIIndicatorType.Hungry, entities[i]);
                        changeBufferParallelCommands.RemoveComponent<Hungry>(entities[i]);
                    }
                    else if (_elapsedTime >= hungryData[i].hungryEndTime && !hasInTraining && !hasGhostCitizen)
                    {
                        KillCitizen(entities[i], batchIndex, hasUnit, changeBufferParallelCommands);
                    }
                }
            }

            /// <summary>
            /// Marks the citizen dead, posts a HungerDeadMessage entity and counts the death as a
            /// unit or citizen death for the daily message.
            /// </summary>
            private void KillCitizen(Entity citizenEntity, int batchIndex, bool isUnit, CommandBufferParallelCommands changeBufferParallelCommands)
            {
                changeBufferParallelCommands.AddComponent(citizenEntity, new Dead(_elapsedTime, false));

                var hungerDeadMessage = changeBufferParallelCommands.CreateEntity();
                changeBufferParallelCommands.AddComponent(hungerDeadMessage, new HungerDeadMessage()
                {
                    IsUnit = isUnit
                });

                // play unit voice
                if (isUnit)
                {
                    // Units also get a death voice event, and their death goes to the unit counter
                    // instead of the citizen counter.
                    changeBufferParallelCommands.AddComponent(citizenEntity, new Unit3dVoiceAudioTask()
                    {
                        type = Unit3dVoiceEventType.Die
                    });
                    
                    _unitDeaths.Increment();
                    return;
                }
                _citizenDeaths.Increment();
            }
        }
        
        /// <summary>
        /// Single-threaded: sends the first hunger-death notification of each kind per game day and
        /// then clears both death counters.
        /// </summary>
        [BurstCompile]
        private struct ProcessFirstDeathInDay : IJob
        {
            private NativeReference<int2> _lastMessageDay;
            private EntityCommandBuffer _changeBuffer;
            private NativeCounter _citizenDeaths;
            private NativeCounter _unitDeaths;
            private int _currentDay;
            
            public static JobHandle Schedule(NativeReference<int2> lastMessageDay, NativeCounter citizenDeaths, NativeCounter unitDeaths, EntityCommandBuffer changeBuffer, JobHandle dependency)
            {
                return new ProcessFirstDeathInDay()
                {
                    _lastMessageDay = lastMessageDay,
                    _changeBuffer = changeBuffer,
                    _citizenDeaths = citizenDeaths,
                    _unitDeaths = unitDeaths,
                    _currentDay = GameStateSystems.GameState.CommonState.dayCount
                }.Schedule(dependency);
            }
            public void Execute()
            {
                int2 value = _lastMessageDay.Value;
                // Index 0 of the day pair tracks citizen messages and index 1 tracks unit
                // messages, each independent of the other.
                ProcessDeaths(ref value, 0, _citizenDeaths, NotificationAudioEventType.PeopleDieFromHunger,
                    PredefinedWarningMessageType.PeopleDieFromHunger);
                ProcessDeaths(ref value, 1, _unitDeaths, NotificationAudioEventType.SoldiersDieFromHunger,
                    PredefinedWarningMessageType.SoldiersDieFromHunger);
                _lastMessageDay.Value = value;
                // Counters are cleared on every run, so the next update counts only its own
                // deaths.
                _citizenDeaths.Count = 0;
                _unitDeaths.Count = 0;
            }

            private void ProcessDeaths(ref int2 dayChecker, int index, NativeCounter counter, 
                NotificationAudioEventType audioType, PredefinedWarningMessageType messageType)
            {
                // Skipped when a message of this kind was already sent today or nobody died; on
                // day 0 the starting value of -1 lets the first death through.
                if (dayChecker[index] >= _currentDay || counter.Count <= 0)
                    return;
                
                PushMessage(audioType, messageType);

                dayChecker[index] = _currentDay;
            }

            /// <summary>
            /// Queues one notification audio entity and one predefined warning entity on the serial
            /// command buffer.
            /// </summary>
            private void PushMessage(NotificationAudioEventType audioType, PredefinedWarningMessageType messageType)
            {
                _changeBuffer.AddComponent(_changeBuffer.CreateEntity(), new PlayNotificationAudioTask()
                {
                    audioEventTypeType = audioType
                });
                _changeBuffer.AddComponent(_changeBuffer.CreateEntity(), new UIBridgeCommandPredefinedWarning()
                {
                    messageType = messageType
                });
            }
        }
    }
}
