/*
 * Runs the market's airship trade loop during initialization, but only while the game runs, the UI
 * is initialised and some market, destroying market or airship exists. Each update does one of
 * three things: spawns an airship at a finished market, removes a fleeing airship once a market
 * exists again, or runs the deal pipeline. Within that pipeline a market being destroyed takes
 * over the whole update. Otherwise the resource tracker is opened, deals are started or repeated,
 * and, when time moves, unloading, flight and falls are processed before the tracker is flushed.
 * All jobs are chained through Dependency and share the _currentResources tracker in that order.
 */
using System.Runtime.CompilerServices;
using Attributes;
using Components;
using Components.Commands;
using Components.RawComponents;
using Components.RawComponents.UIComponents;
using Components.SingletonComponents;
using Components.Structs;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using EnumsStorage = Utility.EnumsStorage;
using Random = UnityEngine.Random;

namespace Systems
{
    [FactionSystem(MissionConfiguration.GameFaction.Default)]
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public partial class MarketSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Markets that are finished and idle. Any construction, upgrade or destroy marker takes a
        /// market out of this set.
        /// </summary>
        private EntityQuery _marketQuery;
        /// <summary>
        /// Storages that can take unloaded goods: not full, not under construction or destruction,
        /// and not a market.
        /// </summary>
        private EntityQuery _storagesQuery;
        /// <summary>
        /// Markets with a destroy request that have not yet moved on to delayed destruction.
        /// </summary>
        private EntityQuery _destroyedMarketQuery;
        /// <summary>
        /// Balance that deals spend from and unloading adds to. It is filled by
        /// ScheduleBeginUpdateResource and flushed by ScheduleEndUpdateResource each update.
        /// </summary>
        private NativeReference<ResourcesChangeTracker> _currentResources;
        private NativeReference<bool> _resourcesChanged;
        /// <summary>
        /// Result of the storage space check, written by CheckEnoughFreeSpaceInStoragesJob and read
        /// by AirshipUnloadProcessJob.
        /// </summary>
        private NativeReference<bool> _hasSpaceForUnloading;
        
        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            base.OnCreateSimulation();
            
            var marketsQuery = new EntityQueryDesc
            {
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<InUpgrade>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>()
                },
                All = new ComponentType[] { ComponentType.ReadOnly<Market>() },
            };

            var destroyingMarketsQuery = new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<Market>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>()
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<DelayedDestroy>()                    
                }
            };

            var airshipQuery = new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<Airship>()
                }
            };
            
            _marketQuery = GetEntityQuery(marketsQuery);
            _destroyedMarketQuery = GetEntityQuery(destroyingMarketsQuery);
            _storagesQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<StorageBase>(),
                    ComponentType.ReadOnly<BuildingBase>()
                },
                Any = new ComponentType[]
                {
                    ComponentType.ReadOnly<FoodStorage>(),
                    ComponentType.ReadOnly<WoodStorage>(),
                    ComponentType.ReadOnly<StoneStorage>(),
                    ComponentType.ReadOnly<IronStorage>()
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<IsFullStorage>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<Market>()
                }
            });
            
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<UIInitedSingleton>();
            // Passing several descriptions builds one query that matches an entity fitting any of
            // them. The system updates if a market, a destroying market or an airship exists.
            RequireForUpdate(GetEntityQuery(new[]{marketsQuery, destroyingMarketsQuery, airshipQuery}));
            
            // Persistent allocations that outlive every frame. OnDestroy must dispose them.
            _resourcesChanged = new NativeReference<bool>(Allocator.Persistent);
            _currentResources = new NativeReference<ResourcesChangeTracker>(Allocator.Persistent);
            _hasSpaceForUnloading = new NativeReference<bool>(Allocator.Persistent);
        }

        /// <inheritdoc />
        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            // IsCreated guards each Dispose, so teardown does not touch a reference that was never
            // allocated.
            if (_resourcesChanged.IsCreated)
                _resourcesChanged.Dispose();

            if (_currentResources.IsCreated)
                _currentResources.Dispose();
            
            if(_hasSpaceForUnloading.IsCreated)
                _hasSpaceForUnloading.Dispose();
        }
        
        /// <inheritdoc />
        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // A new airship is created only when none exists and the single market is not under
            // construction.
            if (!HasSingleton<Airship>() && HasSingleton<Market>() && !HasComponent<InConstruction>(_anyMarketQuery.GetSingletonEntity()))
            {
                // Created through ChangeCommandBuffer, so the airship appears only after playback.
                // Later updates then take the other branches.
                AirshipCreate();
            }
            else if(!_marketQuery.IsEmptyIgnoreFilter && HasSingleton<Airship>() && HasSingleton<AirshipFlee>())
            {
                // Destroyed immediately through EntityManager rather than a buffer, so the next
                // update can spawn a new airship for the new market.
                EntityManager.DestroyEntity(_anyAirshipQuery.GetSingletonEntity());
            }
            else
            {
                var state = GameStateUpdateTasksUtility.GetArchetypeStorage();

                //market was destroyed -> handle airship moment
                if (ProcessMarketDestroy(ChangeCommandBuffer))
                    return;

                // Must come before any deal or unloading job, because those jobs read and change
                // _currentResources.
                Dependency = ResourceUtility.ScheduleBeginUpdateResource(this, _currentResources, Dependency);
                HandleMarketDealCommands(state, ChangeCommandBuffer, _currentResources);
                HandleRepeatMarketDealSetCommands();
                TryRepeatDeal(state, ChangeCommandBuffer, _currentResources);
                // With a zero delta time the flight, unloading and fall timers would not move, so
                // these steps are skipped. Deal commands above are still handled.
                if (Time.DeltaTime != 0)
                {
                    AirshipUnload(state, ChangeCommandBuffer, _currentResources);
                    ProcessAirshipFlight(state, ChangeCommandBuffer, DestroyCommandBuffer);
                    ProcessAirshipFall(ChangeCommandBuffer, DestroyCommandBuffer);
                }
                // Writes the accumulated resource changes back through the change buffer after
                // every job above has run.
                Dependency = ResourceUtility.ScheduleEndUpdateResource(this, _currentResources, ChangeCommandBuffer, Dependency);
            }
        }

        /// <summary>
        /// A deal starts only while a MarketDealCommand singleton exists. Its contents come from
        /// the market panel in the UI state.
        /// </summary>
        private void HandleMarketDealCommands(
            GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer changeBuffer,
            NativeReference<ResourcesChangeTracker> resourceContainer)
        {
            if(!HasSingleton<MarketDealCommand>())
                return;

            var dealData = GameState.UIState.marketPanelDeal;
            MakeDeal(gameStateArchetypesStorage, changeBuffer, resourceContainer, dealData);
        }
        

        /// <summary>
        /// Starts one deal unless there is no idle market or the airship is already falling, flying
        /// or unloading. The deal-start job can still skip it if the price cannot be paid.
        /// </summary>
        private void MakeDeal(
            GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer changeBuffer,
            NativeReference<ResourcesChangeTracker> resourceContainer,
            MarketDeal dealData,
            bool repeat = false)
        {
            
            if(_marketQuery.IsEmptyIgnoreFilter || HasSingleton<AirshipFall>() || HasSingleton<AirshipFlight>() || HasSingleton<AirshipUnloading>())
                return;

            var target = GameState.Settings.globalSettings.data.targetForFlight;
            // Stored before scheduling, so the repeat option replays this deal even if the payment
            // in the job fails.
            GameState.CommonState.lastMarketDeal = dealData;
            // This price is what the deal-start job deducts from the tracker.
            var price = dealData.GetSellPriceData();
            var marketEntity = _anyMarketQuery.GetSingletonEntity();
            var time = GameState.CommonState.elapsedTime;
            var flightTime = _marketSettingQuery.GetSingleton<MarketSettingSingleton>().airShipFlightTime;
            var unloadAnimTime = GameState.Settings.globalSettings.data.unloadingAnimTime; 
            
            Airship_deal_start_Execute(gameStateArchetypesStorage, changeBuffer, resourceContainer, dealData, target, price, marketEntity, time, flightTime, unloadAnimTime);
        }

        /// <summary>
        /// Each frame with the command flips the repeat flag and marks the state as changed from
        /// the UI.
        /// </summary>
        private void HandleRepeatMarketDealSetCommands()
        {
            if(!HasSingleton<ToggleMarketDealRepeatStateCommand>() || _marketQuery.IsEmptyIgnoreFilter)
                return;

            GameState.CommonState.repeatDeal = !GameState.CommonState.repeatDeal;
            GameState.UpdateFromUI = true;
        }

        /// <summary>
        /// While repeat is on, the last deal is replayed each frame. MakeDeal's busy checks mean it
        /// only starts once the airship is idle again. A frame with a fresh command is skipped so
        /// two deals are not scheduled together.
        /// </summary>
        private void TryRepeatDeal(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer changeBuffer,
            NativeReference<ResourcesChangeTracker> resourceContainer)
        {
            if (GameState.CommonState.repeatDeal && GameState.CommonState.lastMarketDeal.ValueToSell > 0 &&
                !HasSingleton<MarketDealCommand>())
            {
                MakeDeal(gameStateArchetypesStorage, changeBuffer, resourceContainer,
                    GameState.CommonState.lastMarketDeal, true);
            }
        }

        /// <summary>
        /// Skipped when no airship carries AirshipFlight, which saves scheduling an empty job.
        /// </summary>
        private void ProcessAirshipFlight(GameStateArchetypesStorage gameStateArchetypesStorage,EntityCommandBuffer buffer, EntityCommandBuffer destroyBuffer)
        {
            if(HasSingleton<AirshipFlight>() == false)
                return;
            
            var data = GameState.Settings.globalSettings.data;
            
            Airship_flight_Execute(data.hesitationRadianFactor, data.hesitationSpeed, GameState.CommonState.elapsedTime, gameStateArchetypesStorage, buffer, destroyBuffer, Time.DeltaTime, data.airshipUnloadingTime, _marketSettingQuery.GetSingleton<MarketSettingSingleton>().airShipFlightTime, data.unloadingAnimTime, data.arcRadius);
        }

        /// <summary>
        /// Instantiates the airship prefab at the market's position and rotation, with animation
        /// type 9 starting now.
        /// </summary>
        private void AirshipCreate()
        {
            var settings = GameState.Settings.globalSettings.data;
            var airshipPrefab = GameState.PrefabsMap[settings.airshipId];
            var marketEntity = _anyMarketQuery.GetSingletonEntity();
            var airshipEntity = ChangeCommandBuffer.Instantiate(airshipPrefab);
            ChangeCommandBuffer.SetComponent(airshipEntity, new Translation() { Value = GetComponent<Translation>(marketEntity).Value });
            ChangeCommandBuffer.SetComponent(airshipEntity, new Rotation() { Value = GetComponent<Rotation>(marketEntity).Value });
            ChangeCommandBuffer.SetComponent(airshipEntity, new MmAnimationPropertyTime() { Value = GameState.CommonState.elapsedTime });
            ChangeCommandBuffer.SetComponent(airshipEntity, new MmAnimationPropertyType() { Value = 9f });
            ChangeCommandBuffer.SetComponent(airshipEntity, new MmAnimationPropertyLoop() { Value = 0 });
        }

        /// <summary>
        /// Returns true when a market is being destroyed. The caller then skips the rest of the
        /// pipeline, including the resource update, for that frame.
        /// </summary>
        private bool ProcessMarketDestroy(EntityCommandBuffer buffer)
        {
            if (_destroyedMarketQuery.IsEmptyIgnoreFilter)
                return false;

            var time = GameState.CommonState.elapsedTime;
            var fallTime = GameState.Settings.globalSettings.data.fallTime;
            var target = GameState.Settings.globalSettings.data.targetForFlight;
            // The entity array is filled asynchronously. Its handle is merged into Dependency
            // before the job that reads it is scheduled.
            var marketsForDestroy = _destroyedMarketQuery.ToEntityArrayAsync(Allocator.TempJob, out var collectHandle);
            // Repeat is switched off so no deal is retried for a market that is going away.
            GameState.CommonState.repeatDeal = false;
            Dependency = JobHandle.CombineDependencies(Dependency, collectHandle);
            Airship_market_destroy_Execute(buffer, time, fallTime, target, marketsForDestroy);
            // Disposal is scheduled after the job, so the array stays valid while
            // marketsForDestroy is read.
            Dependency = marketsForDestroy.Dispose(Dependency);
            return true;
        }

        /// <summary>
        /// Scheduled every frame that time moves. The fall query itself limits it to airships with
        /// AirshipFall.
        /// </summary>
        private void ProcessAirshipFall(EntityCommandBuffer buffer, EntityCommandBuffer destroyBuffer)
        {
            var data = GameState.Settings.globalSettings.data;
            var explosion = GameState.PrefabsMap[data.meteoriteSpellData.meteoriteExplosion];
            Airship_fall_Execute(buffer, destroyBuffer, Time.DeltaTime, explosion, data.fallTime);
        }

        /// <summary>
        /// Runs only when an idle market exists and the airship is unloading with a deal attached
        /// and is neither falling nor fleeing.
        /// </summary>
        private void AirshipUnload(
            GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer changeBuffer,
            NativeReference<ResourcesChangeTracker> resourceContainer)
        {
            if (_marketQuery.IsEmptyIgnoreFilter || !HasSingleton<AirshipUnloading>() || HasSingleton<AirshipFall>() ||
                HasSingleton<AirshipFlee>() || !HasSingleton<AirshipResourcesDeal>())
                return;

            // Reset first because the space check only ever sets the flag to true.
            _hasSpaceForUnloading.Value = false;
            Dependency = AirshipUnloadProcessJob.Schedule(this, Dependency, _storagesQuery, _hasSpaceForUnloading, gameStateArchetypesStorage, changeBuffer, resourceContainer);
        }

        /// <summary>
        /// Delivers the units whose unloading time ran out this frame, or marks the airship as
        /// waiting when storage lacks room. It finishes the deal when the timer runs out.
        /// </summary>
        [BurstCompile]
        public struct AirshipUnloadProcessJob : IJob
        {
            [ReadOnly] private float _time;
            [ReadOnly] private ComponentDataFromEntity<MmAnimationPropertyType> _animationTypes;
            [ReadOnly] private ComponentDataFromEntity<AirshipWaitForStorage> _airshipWaiting;
            [ReadOnly] private Entity _airshipEntity;
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
            [ReadOnly] private NativeReference<bool> _freeSpaceEnough;
            [ReadOnly] private bool _repeatDeal;
            
            private EntityCommandBuffer _commandBuffer;
            private NativeReference<ResourcesChangeTracker> _resourceContainer;
            private EnumsStorage.ResourceType _resourceType;
            private int _roundedCount;
            private float _newUnloadingTime;

            /// <summary>
            /// Works out on the main thread how many units this frame delivers, schedules the
            /// storage check for them, and then schedules the delivery job after that check.
            /// </summary>
            public static JobHandle Schedule(
                SystemBase system,
                JobHandle dependency,
                EntityQuery storagesQuery,
                NativeReference<bool> freeSpaceEnough,
                GameStateArchetypesStorage gameStateArchetypesStorage,
                EntityCommandBuffer changeBuffer,
                NativeReference<ResourcesChangeTracker> resourceContainer
                )
            {
                var dt = system.Time.DeltaTime;
                var singleUnloadingTimeStep = GameState.Settings.globalSettings.data.airshipUnloadingTime;
                var airshipUnloadState = system.GetSingleton<AirshipUnloading>();
                var resourcesDeal = system.GetSingleton<AirshipResourcesDeal>();
                // Example: UnloadingTime 2.5, step 0.5 and delta 0.2 give a new time of 2.3.
                var newUnloadingTimes = math.clamp(airshipUnloadState.UnloadingTime - dt, 0, float.MaxValue);
                // Units still owed before this frame: floor(2.5/0.5) = 5, capped at ValueToBuy.
                var valueToSpend = math.clamp((int) math.floor(airshipUnloadState.UnloadingTime / singleUnloadingTimeStep), 0, resourcesDeal.dealData.ValueToBuy);
                var valueToSpendInNextFrame = (int)math.floor(newUnloadingTimes / singleUnloadingTimeStep);
                // floor(2.3/0.5) = 4 remain after this frame, so 5-4 = 1 unit is delivered. This
                // is one unit each time the timer crosses a step boundary.
                var roundedCount = valueToSpend - valueToSpendInNextFrame;
                var resourceType = resourcesDeal.dealData.TypeToBuy;
                var airshipEntity = system.GetSingletonEntity<Airship>();
                switch (resourceType)
                {
                    case EnumsStorage.ResourceType.Food:
                    case EnumsStorage.ResourceType.Wood:
                    case EnumsStorage.ResourceType.Stone:
                    case EnumsStorage.ResourceType.Iron:
                    {
                        // Goods must fit in storage, so the job checks that storages can take
                        // roundedCount before anything is delivered.
                        dependency = CheckEnoughFreeSpaceInStoragesJob.Schedule(resourceType, roundedCount, freeSpaceEnough, system, storagesQuery, dependency);
                        break;
                    }
                    case EnumsStorage.ResourceType.Money:
                    {
                        // Money needs no storage. The whole ValueToBuy is delivered at once and
                        // the space flag is forced to true.
                        roundedCount = resourcesDeal.dealData.ValueToBuy;
                        freeSpaceEnough.Value = true;
                        break;
                    }
                }

                return new AirshipUnloadProcessJob()
                {
                    _time = GameState.CommonState.elapsedTime,
                    _animationTypes = system.GetComponentDataFromEntity<MmAnimationPropertyType>(),
                    _airshipWaiting = system.GetComponentDataFromEntity<AirshipWaitForStorage>(),
                    _airshipEntity = airshipEntity,
                    _gameStateArchetypesStorage = gameStateArchetypesStorage,
                    _freeSpaceEnough = freeSpaceEnough,
                    _commandBuffer = changeBuffer,
                    _roundedCount = roundedCount,
                    _resourceType = resourceType,
                    _resourceContainer = resourceContainer,
                    _newUnloadingTime = newUnloadingTimes,
                    _repeatDeal = GameState.CommonState.repeatDeal
                }.Schedule(dependency);
            }

            /// <summary>
            /// Applies the delivery worked out in Schedule, or holds the airship until storage
            /// frees up.
            /// </summary>
            public void Execute()
            {
                // When room is short, AirshipUnloading is not rewritten, so the same units are
                // tried again next frame with the timer unchanged.
                if (_freeSpaceEnough.Value == false)
                {
                    if (_airshipWaiting.HasComponent(_airshipEntity) == false)
                    {
                        _commandBuffer.AddComponent<AirshipWaitForStorage>(_airshipEntity);
                    }
                    return;
                }
                if (_airshipWaiting.HasComponent(_airshipEntity))
                {
                    _commandBuffer.RemoveComponent<AirshipWaitForStorage>(_airshipEntity);
                }

                // Adds the delivered units to the shared tracker copy and writes it back, as the
                // deal-start job does when it spends.
                if (_roundedCount > 0)
                {
                    var tracker = _resourceContainer.Value;
                    tracker.AddCurrentByType(_resourceType, _roundedCount);
                    _resourceContainer.Value = tracker;
                }

                // Money delivers in one frame, so unloading ends right away.
                if (_resourceType == EnumsStorage.ResourceType.Money)
                {
                    _newUnloadingTime = 0;
                }
                // Ending removes AirshipUnloading and AirshipResourcesDeal, which leaves the
                // airship idle for the deal-start query again.
                if (_newUnloadingTime <= 0 || _roundedCount < 0)
                {
                    if (_animationTypes[_airshipEntity].Value != 9f)
                    {
                        _commandBuffer.SetComponent(_airshipEntity,new MmAnimationPropertyTime() { Value = _time });
                        _commandBuffer.SetComponent(_airshipEntity,new MmAnimationPropertyType() { Value = 9f });
                        _commandBuffer.SetComponent(_airshipEntity,new MmAnimationPropertyLoop() { Value = 0 });        
                    }

                    // The returned-airship warning appears only when the deal will not repeat on
                    // its own.
                    if (!_repeatDeal)
                    {
                        var waringMessageEntity = _commandBuffer.CreateEntity();
                        _commandBuffer.AddComponent(waringMessageEntity, 
                            new UIBridgeCommandPredefinedWarning()
                            {
                                messageType = EnumsStorage.PredefinedWarningMessageType.AirshipReturned
                            });
                    }

                    _commandBuffer.RemoveComponent<AirshipUnloading>(_airshipEntity);
                    _commandBuffer.RemoveComponent<AirshipResourcesDeal>(_airshipEntity);
                }
                else
                {
                    // Stores the decremented timer so next frame's Schedule works from it.
                    _commandBuffer.SetComponent(_airshipEntity,new AirshipUnloading()
                    {
                        UnloadingTime = _newUnloadingTime
                    });
                }
                
                _gameStateArchetypesStorage.UpdateGameState(_commandBuffer, GameStateUpdateTaskType.Buildings);
                _gameStateArchetypesStorage.UpdateGameState(_commandBuffer, GameStateUpdateTaskType.Resources);
            }
        }

        /// <summary>
        /// Subtracts the free room of each eligible storage from the needed amount and sets the
        /// shared flag once the need reaches zero or below. It stops early when the flag is already
        /// set.
        /// </summary>
        [BurstCompile]
        public struct CheckEnoughFreeSpaceInStoragesJob : IJobEntityBatch
        {
            [ReadOnly] private ComponentTypeHandle<StorageBase> _storageBaseTypeHandler;
            [ReadOnly] private ComponentTypeHandle<FoodStorage> _foodStorageTypeHandler;
            [ReadOnly] private ComponentTypeHandle<WoodStorage> _woodStorageTypeHandler;
            [ReadOnly] private ComponentTypeHandle<StoneStorage> _stoneStorageTypeHandler;
            [ReadOnly] private ComponentTypeHandle<IronStorage> _ironStorageTypeHandler;
            [ReadOnly] private ComponentTypeHandle<WoodRestriction> _woodRestrictionTypeHandler;
            [ReadOnly] private ComponentTypeHandle<StoneRestriction> _stoneRestrictionTypeHandler;
            [ReadOnly] private ComponentTypeHandle<IronRestriction> _ironRestrictionTypeHandler;
            [ReadOnly] private EnumsStorage.ResourceType _resourceType;
            
            private NativeReference<bool> _freeSpaceEnough;
            /// <summary>
            /// Units still needing room, seeded with roundedCount.
            /// </summary>
            private float _value;
            
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                // Once the flag is true, later batches skip the work.
                if (_freeSpaceEnough.Value == true)
                    return;
                var baseResources = batchInChunk.GetNativeArray(_storageBaseTypeHandler);
                var food = batchInChunk.GetNativeArray(_foodStorageTypeHandler);
                var wood = batchInChunk.GetNativeArray(_woodStorageTypeHandler);
                var stone = batchInChunk.GetNativeArray(_stoneStorageTypeHandler);
                var iron = batchInChunk.GetNativeArray(_ironStorageTypeHandler);

                for (var i = 0; i < baseResources.Length; i++)
                {
                    var capacity = baseResources[i].value.Value;
                    var max = 0;
                    var sum = 0;
                    switch (_resourceType)
                    {
                        case EnumsStorage.ResourceType.Food:
                        {
                            if (capacity.foodCapacity <= 0)
                                continue;
                            max = capacity.foodCapacity;
                            // A chunk without FoodStorage returns an empty array, so its stored
                            // food counts as 0.
                            sum = food.Length > 0 ? food[i].stored : 0;
                            break;
                        } 
                        case EnumsStorage.ResourceType.Wood:
                        {
                            // Restriction is tested on the whole chunk, so every storage in a
                            // restricted chunk is skipped for this resource.
                            if (batchInChunk.Has(_woodRestrictionTypeHandler))
                                continue;
                            if (capacity.woodStoneIronCapacity <= 0)
                                continue;
                            max = capacity.woodStoneIronCapacity;
                            // Wood, stone and iron share one capacity, so room for any of them is
                            // that capacity minus all three stored amounts.
                            sum = (wood.Length > 0 ? wood[i].stored : 0) +
                                  (stone.Length > 0 ? stone[i].stored : 0) +
                                  (iron.Length > 0 ? iron[i].stored : 0);
                            break;
                        } 
                        case EnumsStorage.ResourceType.Stone:
                        {
                            if (batchInChunk.Has(_stoneRestrictionTypeHandler))
                                continue;
                            if (capacity.woodStoneIronCapacity <= 0)
                                continue;
                            max = capacity.woodStoneIronCapacity;
                            sum = (wood.Length > 0 ? wood[i].stored : 0) +
                                  (stone.Length > 0 ? stone[i].stored : 0) +
                                  (iron.Length > 0 ? iron[i].stored : 0);
                            break;
                        } 
                        case EnumsStorage.ResourceType.Iron:
                        {
                            if (batchInChunk.Has(_ironRestrictionTypeHandler))
                                continue;
                            if (capacity.woodStoneIronCapacity <= 0)
                                continue;
                            max = capacity.woodStoneIronCapacity;
                            sum = (wood.Length > 0 ? wood[i].stored : 0) +
                                  (stone.Length > 0 ? stone[i].stored : 0) +
                                  (iron.Length > 0 ? iron[i].stored : 0);
                            break;
                        }
                    }
                    

                    // Example: capacity 100 with 30+20+10 stored leaves 40. A need of 1 drops to
                    // -39, which sets the flag.
                    var leftSpace = max - math.ceil(sum);
                    _value -= leftSpace;

                    // The flag can only become true here, inside the loop. With no matching
                    // storage entity it stays false and the airship waits.
                    if (_value <= 0)
                    {
                        _freeSpaceEnough.Value = true;
                        return;
                    }
                }
            }

            /// <summary>
            /// Builds read-only type handles and the starting need, then schedules single-threaded
            /// over the storage query after the given dependency.
            /// </summary>
            public static JobHandle Schedule(EnumsStorage.ResourceType type, int checkValue, NativeReference<bool> result, SystemBase system, EntityQuery query, JobHandle dependency)
            {
                return new CheckEnoughFreeSpaceInStoragesJob()
                {
                    _storageBaseTypeHandler = system.GetComponentTypeHandle<StorageBase>(true),
                    _foodStorageTypeHandler = system.GetComponentTypeHandle<FoodStorage>(true),
                    _woodStorageTypeHandler = system.GetComponentTypeHandle<WoodStorage>(true),
                    _stoneStorageTypeHandler = system.GetComponentTypeHandle<StoneStorage>(true),
                    _ironStorageTypeHandler = system.GetComponentTypeHandle<IronStorage>(true),
                    _woodRestrictionTypeHandler = system.GetComponentTypeHandle<WoodRestriction>(true),
                    _stoneRestrictionTypeHandler = system.GetComponentTypeHandle<StoneRestriction>(true),
                    _ironRestrictionTypeHandler = system.GetComponentTypeHandle<IronRestriction>(true),
                    _resourceType = type,
                    _freeSpaceEnough = result,
                    _value = checkValue
                }.Schedule(query, dependency);
            }
        }
    }
}
