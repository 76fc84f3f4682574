/*
 * Each simulation frame for the default faction, this system feeds idle workers, idle builders and
 * busy workers into search and process jobs, and applies player commands that change the work
 * radius or the storage restrictions of selected buildings. An update follows a fixed order. It
 * clears the previous frame's search caches, collects eligible storage entities asynchronously,
 * and repopulates spatial maps of trees, berry bushes and processed corpses. It then schedules the
 * command jobs, the search jobs and finally the process jobs, all chained through Dependency. The
 * A* search set, the reserved-resource set, the builder target map and the resource change tracker
 * are persistent and are shared by several of these jobs. Resource updates are bracketed by begin
 * and end scheduling calls, and the global map write dependency is taken first and registered
 * last.
 */
using System.Runtime.CompilerServices;
using Attributes;
using Components;
using Components.Commands;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using static ScriptableObjectDefinitions.MissionConfiguration;
using Systems.ComponentSystemGroups;
using Systems.GameStateSystems;
using Systems.IndicatorsSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;

namespace Systems.WorkersDeliverySystems
{
    [FactionSystem(GameFaction.Default)]
    [UpdateInGroup(typeof(ResourceDeliveryGroup))]
    [UpdateBefore(typeof(ResourceStacksSystem))]
    public class WorkersDeliverySystem : SystemBaseSimulation
    {
        /// <summary>
        /// The three storage queries skip buildings that are being placed, queued for destruction,
        /// delay-destroyed, full, still in construction, or markets. Each query produces a
        /// temporary entity array every frame.
        /// </summary>
        private EntityQuery _corpseStoragesQuery;
        private EntityQuery _foodStoragesQuery;
        /// <summary>
        /// This query needs WoodStorage, StoneStorage and IronStorage together on the same
        /// building, so a storage carrying only one of them is not matched.
        /// </summary>
        private EntityQuery _wsiStoragesQuery;

        /// <summary>
        /// Idle builders are Builder workers with neither WorkerProcess nor WorkerTarget. Builders
        /// also satisfy the idle workers query, because Builder is in that query's Any list.
        /// </summary>
        private EntityQuery _idleBuildersQuery;
        private EntityQuery _idleWorkersQuery;
        /// <summary>
        /// Busy workers must carry WorkerTarget and UnitSizeBase. Their Any list is shorter than
        /// the idle list and leaves out Doctor, InnKeeper, Researcher and WorkShopWorker.
        /// </summary>
        private EntityQuery _busyWorkersQuery;

        private EntityQuery _treesQuery;
        private EntityQuery _bushesQuery;
        private EntityQuery _corpsesQuery;
        /// <summary>
        /// Any ConstructionQueueChanged entity acts as a one-frame signal. OnUpdateSimulation reads
        /// its presence and queues the destruction of all such entities in the same update.
        /// </summary>
        private EntityQuery _constructionQueueChangedQuery;

        /// <summary>
        /// Radius commands reach only selected worker-place buildings that have a WorkRadius and
        /// are not unit trainers. Restriction commands reach any selected storage building that is
        /// not a market.
        /// </summary>
        private EntityQuery _radiusChangeTargetsQuery;
        private EntityQuery _storageRestrictionTargetsQuery;

        /// <summary>
        /// The maps are lazily initialized in OnStartRunning and refilled every update from the
        /// matching source queries, through the utility data built in OnCreateSimulation.
        /// </summary>
        private SpatialSearchMap _treesMap;
        private SpatialSearchMap _berryBushesMap;
        private SpatialSearchMap _corpsesMap;

        private SpatialMapUtilityData _treesMapUtility;
        private SpatialMapUtilityData _berryBushesMapUtility;
        private SpatialMapUtilityData _corpsesMapUtility;

        /// <summary>
        /// This search set is cleared at the start of each update and then shared by the builder
        /// prepare job, the search job and the process job.
        /// </summary>
        private AStarSearchSetUtility _searchSetUtility;

        /// <summary>
        /// This set is emptied each frame together with the search set and is then handed to the
        /// worker search job.
        /// </summary>
        private NativeParallelHashSet<Entity> _reservedThroughBufferResources;
        /// <summary>
        /// This map persists across frames. It is passed first to the builders prepare job and then
        /// to the worker search job, which run in that order within the dependency chain.
        /// </summary>
        private NativeParallelHashMap<Entity, BuilderTargetInfo> _constructionPairMap;
        /// <summary>
        /// Every update brackets the search and process jobs between ScheduleBeginUpdateResource
        /// and ScheduleEndUpdateResource on this reference.
        /// </summary>
        private NativeReference<ResourcesChangeTracker> _resourcesContainer;

        /// <summary>
        /// Countdown in seconds that throttles builder construction searches; ScheduleSearchJobs
        /// decrements it and resets it.
        /// </summary>
        private float _buildersTick;

        /// <summary>
        /// Updated once per frame before any job that receives it is scheduled.
        /// </summary>
        private Navigation _navigationUtility;

        protected override void OnCreateSimulation()
        {
            // The queries must exist before the spatial map utilities, which are built from the
            // tree, bush and corpse queries.
            PrepareQueries();
            // Starting at zero makes the first update already reach the builder tick.
            _buildersTick = 0f;
            _treesMapUtility = SpatialMapUtilityData.Initialize(_treesQuery); 
            _berryBushesMapUtility = SpatialMapUtilityData.Initialize(_bushesQuery);
            _corpsesMapUtility = SpatialMapUtilityData.Initialize(_corpsesQuery);
            _searchSetUtility = AStarSearchSetUtility.GetSearchSet();
            // Initial capacity is 10. These persistent containers live until OnDestroy.
            _reservedThroughBufferResources = new NativeParallelHashSet<Entity>(10, Allocator.Persistent);
            _constructionPairMap = new NativeParallelHashMap<Entity, BuilderTargetInfo>(10, Allocator.Persistent);
            _resourcesContainer = new NativeReference<ResourcesChangeTracker>(Allocator.Persistent);
            // The system does not update until these singletons exist, which lets
            // OnUpdateSimulation call GetSingleton for the session time and fetch the global map
            // container.
            RequireSingletonForUpdate<GlobalMapFriendlySingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
            RequireSingletonForUpdate<GameRunningSingleton>();
            // Navigation is bound to this system once here and then refreshed each frame with
            // Update.
            _navigationUtility = Navigation.Initialize(this);
        }

        protected override void OnDestroy()
        {
            // The utility types are released through SafeDispose, and the native containers are
            // guarded by IsCreated, so containers that were never allocated are skipped.
            _treesMapUtility.SafeDispose();
            _berryBushesMapUtility.SafeDispose();
            _corpsesMapUtility.SafeDispose();
            _treesMap.SafeDispose();
            _berryBushesMap.SafeDispose();
            _corpsesMap.SafeDispose();
            _searchSetUtility.SafeDispose();
            // Disposal here is immediate, not job-chained.
            if (_resourcesContainer.IsCreated) _resourcesContainer.Dispose();
            if (_reservedThroughBufferResources.IsCreated) _reservedThroughBufferResources.Dispose();
            if (_constructionPairMap.IsCreated) _constructionPairMap.Dispose();
        }

        protected override void OnStartRunning()
        {
            // The maps are set up each time the system starts running, before the first
            // PopulateSpatialMaps call that writes into them.
            _treesMap.LazyInitialize(this, 20, false, true);
            _berryBushesMap.LazyInitialize(this, 20, false, true);
            _corpsesMap.LazyInitialize(this, 20, false, true);
        }

        protected override void OnUpdateSimulation()
        {
            // Once a win/lose singleton exists, nothing is scheduled at all, including the
            // clearing of caches.
            if (HasSingleton<WinLoseSingleton>())
            {
                return;
            }
            
            // This must be scheduled first so that this frame's search jobs start from an empty
            // search set and an empty reservation set.
            ClearPreviousFrameCaches();

            // IsEmptyIgnoreFilter counts entities regardless of any change filter. The resulting
            // flag is later passed to the process job.
            var constructionQueueChanged = !_constructionQueueChangedQuery.IsEmptyIgnoreFilter;
            if (constructionQueueChanged)
            {
                // Need to destroy previous frame triggers
                DestroyCommandBuffer.DestroyEntitiesForEntityQuery(_constructionQueueChangedQuery);
            }

            // The command-handling jobs record through this parallel writer. The search and
            // process jobs receive the command buffers themselves.
            var parallelChangeBuffer = ChangeCommandBuffer.AsParallelWriter();
            var gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();
            
            // Read before scheduling, so every job in this frame sees the same elapsed time and
            // random source.
            var elapsedTime = GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;
            var globalMap = SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapFriendlySingleton>(this);
            var random = GetSingleton<ThreadRandomSingleton>().Random;
            
            _navigationUtility.Update(this);

            // This chains onto other writers of the shared global map. It is paired with
            // AddWriteDependency at the end, so later users of the map wait for this frame's jobs.
            Dependency = SharedNativeContainersUtility.GetWriteDependency<GlobalMapFriendlySingleton>(this, Dependency);
            // This opens the resource change tracking that search and process jobs feed and that
            // ScheduleEndUpdateResource closes.
            Dependency = ResourceUtility.ScheduleBeginUpdateResource(this, _resourcesContainer, Dependency);

            // Pre search jobs
            NativeArray<Entity> corpseStoragesEntities, foodStoragesEntities, wsiStoragesEntities;
            // These arrays are TempJob allocations filled asynchronously. They are valid only to
            // jobs scheduled after the combined dependency and are disposed at the end of this
            // method.
            PopulateStoragesEntityArrays(out corpseStoragesEntities, out foodStoragesEntities, out wsiStoragesEntities);
            // The maps are refreshed against LastSystemVersion, the version recorded at this
            // system's previous update.
            PopulateSpatialMaps();
            
            // Both command handlers return at once when their command singleton is absent.
            // Otherwise they schedule jobs ahead of the searches in the dependency chain.
            HandleChangeWorkerRadiusCommands(gameStateArchetypesStorage, parallelChangeBuffer); 
            HandleStorageRestrictionCommands(gameStateArchetypesStorage, parallelChangeBuffer);

            ScheduleSearchJobs(globalMap, elapsedTime, random,
                           corpseStoragesEntities, foodStoragesEntities, wsiStoragesEntities);

            // Process jobs are chained after the search jobs and receive the construction-queue
            // flag computed above.
            ScheduleProcessJobs(globalMap, elapsedTime, random, constructionQueueChanged);
                            
            // Closing the tracker writes through ChangeCommandBuffer, so the resource changes
            // apply when that buffer plays back.
            Dependency = ResourceUtility.ScheduleEndUpdateResource(this, _resourcesContainer, ChangeCommandBuffer, Dependency);
            SharedNativeContainersUtility.AddWriteDependency<GlobalMapFriendlySingleton>(this, Dependency);

            // Dispose is scheduled behind Dependency, so the arrays outlive every job that reads
            // them in this frame.
            DisposeStoragesEntityArrays(corpseStoragesEntities, foodStoragesEntities, wsiStoragesEntities);
        }

        private void ClearPreviousFrameCaches()
        {
            // The clear job is scheduled on the current Dependency, so it runs before any search
            // job of this frame touches the search set or the reservations.
            Dependency = WorkerDeliveryClearCaches.Schedule(_searchSetUtility, _reservedThroughBufferResources, Dependency);
        }

        private void PrepareQueries()
        {
            // A plain query on the signal component, used only for the emptiness check and for
            // bulk destruction.
            _constructionQueueChangedQuery = GetEntityQuery(typeof(ConstructionQueueChanged));
            
            // Corpse storages must also carry StorageBase and BuildingBase.
            _corpseStoragesQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<CorpseStorage>(),
                    ComponentType.ReadOnly<StorageBase>(),
                    ComponentType.ReadOnly<BuildingBase>()
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<IsFullStorage>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<Market>()
                }
            });
            
            _foodStoragesQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<FoodStorage>(),
                    ComponentType.ReadOnly<StorageBase>(),
                    ComponentType.ReadOnly<BuildingBase>()
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<IsFullStorage>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<Market>()
                }
            });
            
            _wsiStoragesQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<WoodStorage>(),
                    ComponentType.ReadOnly<StoneStorage>(),
                    ComponentType.ReadOnly<IronStorage>(),
                    ComponentType.ReadOnly<StorageBase>(),
                    ComponentType.ReadOnly<BuildingBase>()
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<IsFullStorage>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<Market>()
                }
            });

            // A worker is idle here when it has a profession in the Any list and has no
            // WorkerProcess, no WorkerTarget, and no dead, fearful, enemy, unemployed or exploded
            // marker.
            _idleWorkersQuery = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<Translation>(),
                    ComponentType.ReadOnly<Worker>()
                },
                Any = new ComponentType[]
                {
                    ComponentType.ReadOnly<BerryPicker>(),
                    ComponentType.ReadOnly<Gravedigger>(),
                    ComponentType.ReadOnly<Woodcutter>(),
                    ComponentType.ReadOnly<StoneCutter>(),
                    ComponentType.ReadOnly<Steelmaker>(),
                    ComponentType.ReadOnly<SoulBlacksmith>(),
                    ComponentType.ReadOnly<Forester>(),
                    ComponentType.ReadOnly<Builder>(),
                    ComponentType.ReadOnly<Farmer>(),
                    ComponentType.ReadOnly<Fisher>(),
                    ComponentType.ReadOnly<Doctor>(),
                    ComponentType.ReadOnly<InnKeeper>(),
                    ComponentType.ReadOnly<Researcher>(),
                    ComponentType.ReadOnly<WorkShopWorker>()
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<DeadInProgress>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<WorkerProcess>(),
                    ComponentType.ReadOnly<WorkerTarget>(),
                    ComponentType.ReadOnly<Unemployed>(),
                    ComponentType.ReadOnly<Exploded>(),
                    ComponentType.ReadOnly<InFear>(),
                    ComponentType.ReadOnly<Enemy>(),
                    ComponentType.ReadOnly<Dead>()
                }
            });
            
            // The idle builder query uses the same exclusions as idle workers but requires Builder
            // explicitly. It feeds the builders prepare job instead of the general search.
            _idleBuildersQuery = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<Translation>(),
                    ComponentType.ReadOnly<Builder>(),
                    ComponentType.ReadOnly<Worker>()
                },
            
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<DeadInProgress>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<WorkerProcess>(),
                    ComponentType.ReadOnly<WorkerTarget>(),
                    ComponentType.ReadOnly<Unemployed>(),
                    ComponentType.ReadOnly<Exploded>(),
                    ComponentType.ReadOnly<InFear>(),
                    ComponentType.ReadOnly<Enemy>(),
                    ComponentType.ReadOnly<Dead>()
                }
            });

            // Busy workers are not filtered on WorkerProcess, so workers that have a target are
            // matched whether or not they are in a process.
            _busyWorkersQuery = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<UnitSizeBase>(),
                    ComponentType.ReadOnly<WorkerTarget>(),
                    ComponentType.ReadOnly<Translation>(),
                    ComponentType.ReadOnly<Worker>()
                },
                Any = new ComponentType[]
                {
                    ComponentType.ReadOnly<BerryPicker>(),
                    ComponentType.ReadOnly<Gravedigger>(),
                    ComponentType.ReadOnly<Woodcutter>(),
                    ComponentType.ReadOnly<StoneCutter>(),
                    ComponentType.ReadOnly<Steelmaker>(),
                    ComponentType.ReadOnly<SoulBlacksmith>(),
                    ComponentType.ReadOnly<Forester>(),
                    ComponentType.ReadOnly<Builder>(),
                    ComponentType.ReadOnly<Farmer>(),
                    ComponentType.ReadOnly<Fisher>()
                },

                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<DeadInProgress>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<Unemployed>(),
                    ComponentType.ReadOnly<Exploded>(),
                    ComponentType.ReadOnly<InFear>(),
                    ComponentType.ReadOnly<Enemy>(),
                    ComponentType.ReadOnly<Dead>()
                }
            });

            // WorkRadius is requested read-write because the radius job modifies it in place.
            _radiusChangeTargetsQuery = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<WorkerPlace>(),
                    ComponentType.ReadOnly<BuildingBase>(),
                    ComponentType.ReadOnly<Selected>(),
                    ComponentType.ReadWrite<WorkRadius>()
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<UnitTrainer>()
                }
            });

            // Unlike the storage search queries, this one keeps full and in-construction storages,
            // so restrictions can be toggled on them too.
            _storageRestrictionTargetsQuery = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<BuildingBase>(),
                    ComponentType.ReadOnly<StorageBase>(),
                    ComponentType.ReadOnly<Selected>()
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<Market>()
                }
            });
            
            // Trees, berry bushes and processed corpses all share the same exclusion set through
            // GetSpatialMapQuery.
            _treesQuery = GetSpatialMapQuery<Tree>();
            _bushesQuery = GetSpatialMapQuery<BerryBush>();
            _corpsesQuery = GetSpatialMapQuery<DeadProcessed>();
        }

        /// <summary>
        /// A source is matched when it has a Translation and the T component. Sources that are
        /// parented, reserved, already on a storage, enemy, summoned, exploded, dying,
        /// delay-destroyed or emptied are excluded, so only free sources enter the spatial maps.
        /// </summary>
        private EntityQuery GetSpatialMapQuery<T>() where T : struct, IComponentData
        {
            return GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<T>() },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<Enemy>(),
                    ComponentType.ReadOnly<Parent>(),
                    ComponentType.ReadOnly<Reserved>(),
                    ComponentType.ReadOnly<Exploded>(),
                    ComponentType.ReadOnly<Summoned>(),
                    ComponentType.ReadOnly<OnStorage>(),
                    ComponentType.ReadOnly<DeadInProgress>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<SourceResourceEmpty>()
                }
            });
        }

        /// <summary>
        /// Three asynchronous conversions are started at once, so their gather jobs can run
        /// concurrently rather than one after another.
        /// </summary>
        private void PopulateStoragesEntityArrays(out NativeArray<Entity> corpseStoragesEntities, out NativeArray<Entity> foodStoragesEntities, out NativeArray<Entity> wsiStoragesEntities)
        {
            // Corpse Storages
            var populateCorpseStoragesEntitiesJob = _corpseStoragesQuery.ToEntityArrayAsync(Allocator.TempJob, out var corpseStoragesEntitiesJobHandle);
            // Food Storages
            var populateFoodStoragesEntitiesJob = _foodStoragesQuery.ToEntityArrayAsync(Allocator.TempJob, out var foodStoragesEntitiesJobHandle);
            // WSI storages
            var populateWsiStoragesEntitiesJob = _wsiStoragesQuery.ToEntityArrayAsync(Allocator.TempJob, out var wsiStoragesEntitiesJobHandle);

            // All three gather handles are merged into Dependency, so every later job that reads
            // the arrays waits for them.
            Dependency = JobHandle.CombineDependencies(Dependency, JobHandle.CombineDependencies(corpseStoragesEntitiesJobHandle,
                                                                                         foodStoragesEntitiesJobHandle,
                                                                                         wsiStoragesEntitiesJobHandle));
            
            // The arrays are returned immediately, but their contents are ready only after the
            // combined dependency completes. Reading them on the main thread here would be too
            // early.
            corpseStoragesEntities = populateCorpseStoragesEntitiesJob;
            foodStoragesEntities = populateFoodStoragesEntitiesJob;
            wsiStoragesEntities = populateWsiStoragesEntitiesJob;
        }

        private void PopulateSpatialMaps()
        {
            // Each map populate call is chained on the previous Dependency, so the three maps fill
            // one after another.
            Dependency = _treesMap.PopulateSpatialMapDeferredPointParallel(this,
                                                                       Dependency,
                                                                       LastSystemVersion,
                                                                       _treesMapUtility, false);

            Dependency = _berryBushesMap.PopulateSpatialMapDeferredPointParallel(this,
                                                                             Dependency,
                                                                             LastSystemVersion,
                                                                             _berryBushesMapUtility, false);

            Dependency = _corpsesMap.PopulateSpatialMapDeferredPointParallel(this,
                                                                         Dependency,
                                                                         LastSystemVersion,
                                                                         _corpsesMapUtility, false);
        }

        private void HandleChangeWorkerRadiusCommands(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer.ParallelWriter parallelChangeBuffer)
        {
            // The command is a singleton entity. When it is absent, no job is scheduled.
            if (!HasSingleton<WorkersRadiusChangeCommand>())
            {
                return;
            }
         
            // Only the entity is passed on. The job reads the command's CommandParameterData for
            // each target.
            var changeCommandEntity = GetSingletonEntity<WorkersRadiusChangeCommand>();
            WorkerDelivery_HandleRadiusChangeCommand_Execute(gameStateArchetypesStorage, parallelChangeBuffer, changeCommandEntity);
        }
        
        private void HandleStorageRestrictionCommands(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer.ParallelWriter parallelChangeBuffer)
        {
            // As with radius changes, nothing is scheduled without the command singleton.
            if (!HasSingleton<ResourceRestrictionCommand>())
            {
                return;
            }
            
            var changeCommandEntity = GetSingletonEntity<ResourceRestrictionCommand>();
            // A resource is restricted unless every selected building already has that
            // restriction, which toggles it as a group. With 3 selected and 3 wood-restricted,
            // restrictWood is false and all are cleared. With 3 selected and 1 restricted, it is
            // true and all become restricted.
            var restrictWood = GameState.SelectionCommonState.SelectionCount != GameState.SelectedBuildingsState.woodStorageRestrictedCount;
            var restrictStone = GameState.SelectionCommonState.SelectionCount != GameState.SelectedBuildingsState.stoneStorageRestrictedCount;
            var restrictIron = GameState.SelectionCommonState.SelectionCount != GameState.SelectedBuildingsState.ironStorageRestrictedCount;
            // All three flags are computed, but the job acts only on the resource named in the
            // command parameter.
            WorkerDelivery_HandleStorageRestrictionCommand_Execute(gameStateArchetypesStorage, parallelChangeBuffer, changeCommandEntity, 
                                                                  restrictWood, restrictStone, restrictIron);
        }

        private void ScheduleSearchJobs(GlobalMap globalMap, 
                                        float elapsedTime,
                                        ThreadRandom random,
                                        NativeArray<Entity> corpseStoragesEntities,
                                        NativeArray<Entity> foodStoragesEntities,
                                        NativeArray<Entity> wsiStoragesEntities)
        {
            // The builder search fires about every 0.5 seconds, and the reset discards any
            // overshoot. At 0.016 s per frame, 0.5 − 31×0.016 = 0.004 is still positive, so the
            // 32nd frame after a reset reaches the tick.
            _buildersTick -= Time.DeltaTime;
            var builderTickReached = _buildersTick <= 0f;
            if (builderTickReached)
            {
                _buildersTick = 0.5f;
            }
            
            // The builders prepare job is scheduled every frame. Only the builderTickReached flag
            // tells it whether the half-second tick has come.
            Dependency = BuildersConstructionSearchPrepareJob.Schedule(this, _idleBuildersQuery, Dependency, globalMap, _searchSetUtility, _constructionPairMap, 
                                                                 elapsedTime, builderTickReached);

            // The search job receives all three spatial maps, the storage arrays, the idle worker
            // query and the shared reservation and construction containers, and is chained after
            // the builders prepare job.
            Dependency = WorkerDeliverySearchJob.Schedule(this, globalMap, _treesMap, _berryBushesMap, _corpsesMap,
                                                      corpseStoragesEntities, foodStoragesEntities, wsiStoragesEntities, _searchSetUtility, _reservedThroughBufferResources, 
                                                      elapsedTime, random, _constructionPairMap, _idleWorkersQuery, _resourcesContainer, Dependency,
                                                      ChangeCommandBuffer, _navigationUtility);
        }

        private void ScheduleProcessJobs(GlobalMap globalMap, 
                                         float elapsedTime,
                                         ThreadRandom random,
                                         bool constructionQueueChanged)
        {
            // The process job runs on the busy workers query after the searches. It receives
            // DestroyCommandBuffer as well as ChangeCommandBuffer.
            Dependency = WorkerDeliveryProcessJob.Schedule(this, 
                                                       globalMap, 
                                                       elapsedTime, 
                                                       _busyWorkersQuery, random, Dependency, 
                                                       _searchSetUtility, _resourcesContainer, constructionQueueChanged,
                                                       ChangeCommandBuffer, DestroyCommandBuffer, _navigationUtility);
        }

        private void DisposeStoragesEntityArrays(NativeArray<Entity> corpseStoragesEntities,
                                                 NativeArray<Entity> foodStoragesEntities, 
                                                 NativeArray<Entity> wsiStoragesEntities)
        {
            // Each Dispose is scheduled as a job after the previous one, so all three arrays are
            // freed only after every reader has finished.
            Dependency = corpseStoragesEntities.Dispose(Dependency);
            Dependency = foodStoragesEntities.Dispose(Dependency);
            Dependency = wsiStoragesEntities.Dispose(Dependency);
        }

        private void WorkerDelivery_HandleRadiusChangeCommand_Execute(GameStateArchetypesStorage gameStateArchetypesStorage,
                                                                      EntityCommandBuffer.ParallelWriter parallelChangeBuffer,
                                                                      Entity changeCommandEntity)
        {
            // Command parameter and builder-house lookups are read-only, while WorkRadius access
            // is writable because the job edits it in place.
            var job = new WorkerDelivery_HandleRadiusChangeCommand_Job
            {
                gameStateArchetypesStorage = gameStateArchetypesStorage,
                parallelChangeBuffer = parallelChangeBuffer,
                changeCommandEntity = changeCommandEntity,
                entityTypeHandle = GetEntityTypeHandle(),
                workRadiusTypeHandle = GetComponentTypeHandle<WorkRadius>(false),
                commandParameterDataFromEntity = GetComponentDataFromEntity<CommandParameterData>(true),
                builderHouseFromEntity = GetComponentDataFromEntity<BuilderHouse>(true)
            };
            // The job runs in parallel over selected radius targets only.
            Dependency = job.ScheduleParallel(_radiusChangeTargetsQuery, Dependency);
        }

        private void WorkerDelivery_HandleStorageRestrictionCommand_Execute(GameStateArchetypesStorage gameStateArchetypesStorage,
                                                                            EntityCommandBuffer.ParallelWriter parallelChangeBuffer,
                                                                            Entity changeCommandEntity,
                                                                            bool restrictWood,
                                                                            bool restrictStone,
                                                                            bool restrictIron)
        {
            // The restriction lookups are read-only. Restriction components are added and removed
            // through the parallel command buffer, not directly.
            var job = new WorkerDelivery_HandleStorageRestrictionCommand_Job
            {
                gameStateArchetypesStorage = gameStateArchetypesStorage,
                parallelChangeBuffer = parallelChangeBuffer,
                changeCommandEntity = changeCommandEntity,
                restrictWood = restrictWood,
                restrictStone = restrictStone,
                restrictIron = restrictIron,
                entityTypeHandle = GetEntityTypeHandle(),
                commandParameterDataFromEntity = GetComponentDataFromEntity<CommandParameterData>(true),
                woodRestrictionFromEntity = GetComponentDataFromEntity<WoodRestriction>(true),
                stoneRestrictionFromEntity = GetComponentDataFromEntity<StoneRestriction>(true),
                ironRestrictionFromEntity = GetComponentDataFromEntity<IronRestriction>(true)
            };
            // Scheduled over selected storage buildings only.
            Dependency = job.ScheduleParallel(_storageRestrictionTargetsQuery, Dependency);
        }

        /// <summary>
        /// Adjusts each target's WorkRadius by one step and records game state updates through the
        /// parallel command buffer, keyed by the entity's index in the query.
        /// </summary>
        [BurstCompile]
        internal struct WorkerDelivery_HandleRadiusChangeCommand_Job : IJobEntityBatchWithIndex
        {
            public GameStateArchetypesStorage gameStateArchetypesStorage;
            public EntityCommandBuffer.ParallelWriter parallelChangeBuffer;
            public Entity changeCommandEntity;
            [ReadOnly] public EntityTypeHandle entityTypeHandle;
            public ComponentTypeHandle<WorkRadius> workRadiusTypeHandle;
            [ReadOnly] public ComponentDataFromEntity<CommandParameterData> commandParameterDataFromEntity;
            [ReadOnly] public ComponentDataFromEntity<BuilderHouse> builderHouseFromEntity;

            /// <summary>
            /// The command is re-read for every entity. Its value is the same for the whole run.
            /// </summary>
            private void Process(Entity e, int entityInQueryIndex, [NoAlias] ref WorkRadius workRadius)
            {
                var changeRadiusCommand = commandParameterDataFromEntity[changeCommandEntity];
                // The integer parameter is cast to the action enum. Values other than Increase and
                // Decrease leave the radius unchanged, but game state updates are still requested.
                var action = (BuildingWorkerRadiusActionType)changeRadiusCommand.parameter;
                switch (action)
                {
                    case BuildingWorkerRadiusActionType.Increase:
                        // The radius is clamped to the range 1 to MaxValue. For example, Value 5
                        // with MaxValue 5 stays 5, and a Decrease at 1 stays 1.
                        workRadius.Value = math.clamp(workRadius.Value + 1, 1, workRadius.MaxValue);
                        break;
                    case BuildingWorkerRadiusActionType.Decrease:
                        workRadius.Value = math.clamp(workRadius.Value - 1, 1, workRadius.MaxValue);
                        break;
                }
                
                // Buildings and Overlay updates are requested once for every processed entity, not
                // once per command.
                gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, 
                                                           parallelChangeBuffer, 
                                                           GameStateUpdateTaskType.Buildings);
                gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex,
                                                          parallelChangeBuffer,
                                                          GameStateUpdateTaskType.Overlay);
                // Every selected builder house creates its own new entity tagged with
                // TriggerRadiusIndicatorBuilders.
                if (builderHouseFromEntity.HasComponent(e))
                {
                    parallelChangeBuffer.AddComponent<TriggerRadiusIndicatorBuilders>(entityInQueryIndex, parallelChangeBuffer.CreateEntity(entityInQueryIndex));
                }
            }

            /// <summary>
            /// indexOfFirstEntityInQuery plus the loop index gives a stable sort key for the
            /// parallel command buffer.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var entities = chunk.GetNativeArray(entityTypeHandle);
                var workRadii = chunk.GetNativeArray(workRadiusTypeHandle);
                for (var i = 0; i != chunk.Count; i++)
                {				
                    var entityInQueryIndex = indexOfFirstEntityInQuery + i;
                    // The NativeArray element is copied into a local, modified through ref, and
                    // then written back, because indexing returns a copy.
                    var workRadius = workRadii[i];
                    Process(entities[i], entityInQueryIndex, ref workRadius);
                    workRadii[i] = workRadius;
                }
            }
        }
        
        /// <summary>
        /// Adds or removes the restriction component for the single resource named by the command,
        /// so each building ends up matching the group decision made on the main thread.
        /// </summary>
        [BurstCompile]
        internal struct WorkerDelivery_HandleStorageRestrictionCommand_Job : IJobEntityBatchWithIndex
        {
            public GameStateArchetypesStorage gameStateArchetypesStorage;
            public EntityCommandBuffer.ParallelWriter parallelChangeBuffer;
            public Entity changeCommandEntity;
            public bool restrictWood;
            public bool restrictStone;
            public bool restrictIron;
            [ReadOnly] public EntityTypeHandle entityTypeHandle;
            [ReadOnly] public ComponentDataFromEntity<CommandParameterData> commandParameterDataFromEntity;
            [ReadOnly] public ComponentDataFromEntity<WoodRestriction> woodRestrictionFromEntity;
            [ReadOnly] public ComponentDataFromEntity<StoneRestriction> stoneRestrictionFromEntity;
            [ReadOnly] public ComponentDataFromEntity<IronRestriction> ironRestrictionFromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void Process(Entity e, int entityInQueryIndex)
            {
                var changeRadiusCommand = commandParameterDataFromEntity[changeCommandEntity];
                // The parameter is narrowed through byte to ResourceType. Resource types not
                // listed below change nothing, although the Buildings update is still requested.
                var resourceType = (ResourceType)(byte)changeRadiusCommand.parameter;
                switch (resourceType)
                {
                    case ResourceType.Wood:
                    {
                        // A component is added only when missing and removed only when present, so
                        // buildings that already match record no structural command.
                        if (restrictWood && !woodRestrictionFromEntity.HasComponent(e))
                        {
                            parallelChangeBuffer.AddComponent<WoodRestriction>(entityInQueryIndex, e);
                        }
                        else if (!restrictWood && woodRestrictionFromEntity.HasComponent(e))
                        {
                            parallelChangeBuffer.RemoveComponent<WoodRestriction>(entityInQueryIndex, e);
                        }
                        break;
                    }
                    case ResourceType.Stone:
                    {
                        if (restrictStone && !stoneRestrictionFromEntity.HasComponent(e))
                        {
                            parallelChangeBuffer.AddComponent<StoneRestriction>(entityInQueryIndex, e);
                        }
                        else if (!restrictStone && stoneRestrictionFromEntity.HasComponent(e))
                        {
                            parallelChangeBuffer.RemoveComponent<StoneRestriction>(entityInQueryIndex, e);
                        }
                        break;
                    }
                    case ResourceType.Iron:
                    {
                        if (restrictIron && !ironRestrictionFromEntity.HasComponent(e))
                        {
                            parallelChangeBuffer.AddComponent<IronRestriction>(entityInQueryIndex, e);
                        }
                        else if (!restrictIron && ironRestrictionFromEntity.HasComponent(e))
                        {
                            parallelChangeBuffer.RemoveComponent<IronRestriction>(entityInQueryIndex, e);
                        }
                        break;
                    }
                }
                
                // The Buildings game state update is requested for every entity, whether or not
                // its restriction changed.
                gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, 
                                                           parallelChangeBuffer, 
                                                           GameStateUpdateTaskType.Buildings);
            }

            /// <summary>
            /// No component arrays are written here; all changes go through the command buffer.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var entities = chunk.GetNativeArray(entityTypeHandle);
                for (var i = 0; i != chunk.Count; i++)
                {				
                    var entityInQueryIndex = indexOfFirstEntityInQuery + i;
                    Process(entities[i], entityInQueryIndex);
                }
            }
        }
    }
}
