/*
 * Each simulation tick, for the default faction, this system assigns unemployed citizens to worker
 * buildings and releases workers whose building or own state ends their job. Updates run only
 * while the settings and game-running singletons exist, and they stop once a win/lose singleton
 * appears. Within a tick the order is fixed. Workers of buildings marked for destruction are fired
 * first, then dead, destroyed or unemployed workers are cleaned up. Next a pending worker-limit
 * command is applied to the selected buildings, the free-citizen list is rebuilt, and one
 * distribution job per citizen type is scheduled in priority-buffer order. All jobs are chained
 * through Dependency and record changes into the change command buffer, while the global map's
 * write dependency is taken at the start and handed back at the end.
 */
using System.Collections.Generic;
using Attributes;
using Components;
using System.Runtime.CompilerServices;
using Components.Commands;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using static ScriptableObjectDefinitions.MissionConfiguration;
using Systems.GameStateSystems;
using Systems.WorkersDeliverySystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;

namespace Systems.WorkersDistribution
{
    [FactionSystem(GameFaction.Default)]
    public class WorkersDistributionSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Maps each citizen type to the query for its building kind. Filled once in
        /// PrepareQueries; the priority loop looks it up by the type read from the buffer and
        /// passes it to the per-type job.
        /// </summary>
        private Dictionary<CitizenType, EntityQuery> _workerPlaceQueries;
        /// <summary>
        /// Unemployed living citizens that also carry WorkerDistributionDelay; this is the pool the
        /// distribution jobs draw from.
        /// </summary>
        private EntityQuery _freeCitizensQuery;
        /// <summary>
        /// Workers that are dying, dead, queued for destruction or already unemployed; these are
        /// handed to the cleanup job.
        /// </summary>
        private EntityQuery _removedWorkersQuery;
        /// <summary>
        /// Persistent list rebuilt every tick from _freeCitizensQuery and shared, through the job
        /// data, by every per-type distribution job in the same tick.
        /// </summary>
        private NativeList<Entity> _freeCitizensList;
        /// <summary>
        /// Shared cursor into _freeCitizensList. It is reset to 0 on the main thread before the
        /// copy job each tick and then read and advanced by the jobs that share it.
        /// </summary>
        private NativeReference<int> _lastFreeCitizenIndex;
        /// <summary>
        /// Second cursor with the same lifetime and reset as _lastFreeCitizenIndex. It is kept
        /// apart so citizens tracked with the delay have their own position in the list.
        /// </summary>
        private NativeReference<int> _lastFreeCitizenWithDelayIndex;
        /// <summary>
        /// Created lazily on the first update rather than in OnCreateSimulation, so OnDestroy
        /// disposes it only if IsCreated.
        /// </summary>
        private CitizensViewUtility _citizensViewUtility;
        private Navigation _navigationUtility;
        /// <summary>
        /// Selected worker buildings that can have their worker limit changed; the construction,
        /// destruction and UnitTrainer exclusions are set in OnCreateForCompiler.
        /// </summary>
        private EntityQuery WorkerDistribution_HandleEmploymentChangeCommand_Query;
        /// <summary>
        /// Worker buildings carrying BuildingDestroyRequest whose workers must be fired before the
        /// building goes away.
        /// </summary>
        private EntityQuery WorkerDistribution_HandleWorkerPlaceDestroy_Query;
        private EntityQuery __query_2;
        private EntityQuery __query_3;
        private EntityQuery __query_4;
        private EntityQuery __query_5;
        /// <summary>
        /// Read-write handle cached at creation; it must be refreshed with Update before each
        /// schedule so it is valid for the current frame.
        /// </summary>
        private ComponentTypeHandle<WorkersEmployment> __Components_RawComponents_WorkersEmployment_RW_ComponentTypeHandle;

        #region Updates

        /// <summary>
        /// The queries must exist before RequireSingletonForUpdate and the first update. The three
        /// native containers are persistent because they outlive a single frame and are released in
        /// OnDestroy.
        /// </summary>
        protected override void OnCreateSimulation()
        {
            PrepareQueries();
            // With both requirements, OnUpdateSimulation is skipped entirely in any frame where
            // either singleton is missing.
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<GameRunningSingleton>();
            _lastFreeCitizenIndex = new(Allocator.Persistent);
            _lastFreeCitizenWithDelayIndex = new(Allocator.Persistent);
            _freeCitizensList = new(Allocator.Persistent);
            _navigationUtility = Navigation.Initialize(this);
        }

        /// <summary>
        /// Each container is checked with IsCreated before Dispose, so teardown works even if an
        /// update never ran and _citizensViewUtility was never built.
        /// </summary>
        protected override void OnDestroy()
        {
            if (_lastFreeCitizenIndex.IsCreated) _lastFreeCitizenIndex.Dispose();
            if (_lastFreeCitizenWithDelayIndex.IsCreated) _lastFreeCitizenWithDelayIndex.Dispose();
            if (_citizensViewUtility.IsCreated) _citizensViewUtility.Dispose();
            if (_freeCitizensList.IsCreated) _freeCitizensList.Dispose();

            _workerPlaceQueries = null;
        }

        protected override void OnUpdateSimulation()
        {
            // Once a win/lose result exists, no worker is fired, cleaned up or assigned any more.
            if (HasSingleton<WinLoseSingleton>()) return;

            var elapsedTime = __query_2.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;
            var random = __query_3.GetSingleton<ThreadRandomSingleton>().Random;

            // The citizen view utility is built once and kept, unlike the building visuals
            // utility, which is initialized again every tick.
            if (!_citizensViewUtility.IsCreated)
            {
                _citizensViewUtility = CitizensViewUtility.Initialize(this);
            }

            var buildingProcessVisualsUtility = BuildingProcessVisualsUtility.Initialize(this);
            // Chaining on the global map's write dependency makes every job below wait for earlier
            // writers to that shared map. The matching AddWriteDependency at the end lets later
            // systems wait on these jobs in turn.
            Dependency = SharedNativeContainersUtility.GetWriteDependency<GlobalMapFriendlySingleton>(this, Dependency);
            var globalMap = SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapFriendlySingleton>(this);
            // One parallel writer is shared by the destroy and limit-change jobs, which use
            // entityInQueryIndex as the sort key. The cleanup and distribution jobs receive
            // ChangeCommandBuffer directly.
            var parallelChangeBuffer = ChangeCommandBuffer.AsParallelWriter();
            var gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();
            _navigationUtility.Update(this);

            //Handle destroy
            {
                // Firing runs before the cleanup job, so workers released from a destroyed
                // building can become Unemployed and then match _removedWorkersQuery later on.
                HandleWorkerPlaceDestroy(parallelChangeBuffer);
            }

            //Process workers reset
            {
                ProcessWorkersReset(random, globalMap, elapsedTime, gameStateArchetypesStorage, buildingProcessVisualsUtility);
            }

            //Process workers distribution
            {
                // Distribution comes last, so this tick's limit changes and the rebuilt free list
                // are already in place when citizens are assigned.
                ProcessWorkersDistributionWithPriority(globalMap, elapsedTime, parallelChangeBuffer, gameStateArchetypesStorage, buildingProcessVisualsUtility);
            }

            // Registers the whole chain as the latest writer of the global map.
            SharedNativeContainersUtility.AddWriteDependency<GlobalMapFriendlySingleton>(this, Dependency);
        }

        #endregion

        private void PrepareQueries()
        {
            // Buildings are mapped by their component type, not by a shared tag. For example,
            // Woodcutter uses SawmillHouse, Steelmaker uses IronMine and Researcher uses
            // ResearchProducerData.
            _workerPlaceQueries = new()
            {
                { CitizenType.Forester, InitializeWorkerPlaceQuery<ForesterHouse>() },
                { CitizenType.Builder, InitializeWorkerPlaceQuery<BuilderHouse>() },
                { CitizenType.Gravedigger, InitializeWorkerPlaceQuery<GravediggerHouse>() },
                { CitizenType.Woodcutter, InitializeWorkerPlaceQuery<SawmillHouse>() },
                { CitizenType.BerryPicker, InitializeWorkerPlaceQuery<BerryPickerHouse>() },
                { CitizenType.Fisher, InitializeWorkerPlaceQuery<FisherHouse>() },
                { CitizenType.Steelmaker, InitializeWorkerPlaceQuery<IronMine>() },
                { CitizenType.SoulBlacksmith, InitializeWorkerPlaceQuery<SoulMine>() },
                { CitizenType.Farmer, InitializeWorkerPlaceQuery<Farm>() },
                { CitizenType.InnKeeper, InitializeWorkerPlaceQuery<Tavern>() },
                { CitizenType.WorkShopWorker, InitializeWorkerPlaceQuery<Workshop>() },
                { CitizenType.StoneCutter, InitializeWorkerPlaceQuery<StoneMine>() },
                { CitizenType.Doctor, InitializeWorkerPlaceQuery<HospitalBase>() },
                { CitizenType.Researcher, InitializeWorkerPlaceQuery<ResearchProducerData>() },
            };

            _freeCitizensQuery = GetEntityQuery(new[]
            {
                new EntityQueryDesc
                {
                    // A citizen counts as free only while unemployed and carrying
                    // WorkerDistributionDelay. Any of the None components removes it from the
                    // pool, even if it is still unemployed.
                    All = new ComponentType[]
                    {
                        ComponentType.ReadOnly<Citizen>(),
                        ComponentType.ReadOnly<Unemployed>(),
                        ComponentType.ReadOnly<WorkerDistributionDelay>()
                    },
                    None = new ComponentType[]
                    {
                        ComponentType.ReadOnly<Dead>(),
                        ComponentType.ReadOnly<Unit>(),
                        ComponentType.ReadOnly<Exploded>(),
                        ComponentType.ReadOnly<InTraining>(),
                        ComponentType.ReadOnly<GhostCitizen>(),
                        ComponentType.ReadOnly<DelayedDestroy>(),
                    },
                },
            });

            _removedWorkersQuery = GetEntityQuery(new[]
            {
                new EntityQueryDesc
                {
                    // Translation is required alongside Worker; any one of the Any components is
                    // enough for a worker to be passed to the cleanup job.
                    All = new ComponentType[]
                    {
                        ComponentType.ReadOnly<Translation>(),
                        ComponentType.ReadOnly<Citizen>(),
                        ComponentType.ReadOnly<Worker>()
                    },
                    Any = new ComponentType[]
                    {
                        ComponentType.ReadOnly<DeadInProgress>(),
                        ComponentType.ReadOnly<DelayedDestroy>(),
                        ComponentType.ReadOnly<Unemployed>(),
                        ComponentType.ReadOnly<Dead>()
                    }
                },
            });
        }

        private void ProcessWorkersReset(ThreadRandom random, GlobalMap globalMap, float elapsedTime, GameStateArchetypesStorage gameStateArchetypesStorage, BuildingProcessVisualsUtility buildingProcessVisualsUtility)
        {
            // The cleanup job receives the random generator and elapsed time along with the global
            // map, visuals utilities and navigation. Its returned handle becomes the new
            // Dependency, so the limit-change and distribution jobs run after it.
            Dependency = WorkersCleanupJob.Schedule(this, Dependency, _removedWorkersQuery, elapsedTime, random, gameStateArchetypesStorage, globalMap, ChangeCommandBuffer, in _citizensViewUtility, in buildingProcessVisualsUtility, _navigationUtility);
        }

        private void ProcessWorkersDistributionWithPriority(GlobalMap globalMap, float elapsedTime, EntityCommandBuffer.ParallelWriter parallelChangeBuffer, GameStateArchetypesStorage gameStateArchetypesStorage, BuildingProcessVisualsUtility buildingProcessVisualsUtility)
        {
            // The entity array is filled asynchronously, so its handle is merged into Dependency
            // before anything reads the array.
            var freeCitizensArray = _freeCitizensQuery.ToEntityArrayAsync(Allocator.TempJob, out var freeCitizenHandle);
            Dependency = JobHandle.CombineDependencies(Dependency, freeCitizenHandle);

            // The limit-change job is scheduled before the copy and distribution jobs. Updated
            // currentLimit values are therefore in place before any assignment reads
            // WorkersEmployment.
            HandleChangeEmploymentCommands(gameStateArchetypesStorage, parallelChangeBuffer);
            CopyFreeCitizensToList(freeCitizensArray, _freeCitizensList);
            // The array is disposed only after Dependency completes, because the copy job
            // scheduled just above still reads it.
            Dependency = freeCitizensArray.Dispose(Dependency);

            // One job data instance carries the shared list and both cursors into every per-type
            // job in this tick.
            var jobData = new WorkersDistributionJobData(this, ChangeCommandBuffer, gameStateArchetypesStorage, globalMap, _lastFreeCitizenIndex, _lastFreeCitizenWithDelayIndex, _freeCitizensList, elapsedTime);
            var workerDistributionPriority = this.GetBuffer<WorkersPriorityBuffer>(__query_4.GetSingletonEntity());
            // Types are visited in buffer order and each job is chained after the previous one, so
            // they run one after another in that order. A type with no case, or whose building
            // query is empty, schedules nothing. For example, with a buffer of [Farmer, Builder]
            // and no farms present, only the Builder job runs.
            for (var i = 0; i < workerDistributionPriority.Length; i++)
            {
                switch (workerDistributionPriority[i].Type)
                {
                    case CitizenType.Forester:
                        // IsEmpty skips scheduling when no building of this kind currently
                        // qualifies, so no job runs just to find nothing.
                        if (_workerPlaceQueries[workerDistributionPriority[i].Type].IsEmpty) break;
                        Dependency = WorkersDistributionJob<Forester>.Schedule(Dependency, workerDistributionPriority[i].Type, _workerPlaceQueries, _citizensViewUtility, jobData, buildingProcessVisualsUtility, _navigationUtility);
                        break;

                    case CitizenType.Builder:
                        if (_workerPlaceQueries[workerDistributionPriority[i].Type].IsEmpty) break;
                        Dependency = WorkersDistributionJob<Builder>.Schedule(Dependency, workerDistributionPriority[i].Type, _workerPlaceQueries, _citizensViewUtility, jobData, buildingProcessVisualsUtility, _navigationUtility);
                        break;

                    case CitizenType.Gravedigger:
                        if (_workerPlaceQueries[workerDistributionPriority[i].Type].IsEmpty) break;
                        Dependency = WorkersDistributionJob<Gravedigger>.Schedule(Dependency, workerDistributionPriority[i].Type, _workerPlaceQueries, _citizensViewUtility, jobData, buildingProcessVisualsUtility, _navigationUtility);
                        break;

                    case CitizenType.Woodcutter:
                        if (_workerPlaceQueries[workerDistributionPriority[i].Type].IsEmpty) break;
                        Dependency = WorkersDistributionJob<Woodcutter>.Schedule(Dependency, workerDistributionPriority[i].Type, _workerPlaceQueries, _citizensViewUtility, jobData, buildingProcessVisualsUtility, _navigationUtility);
                        break;

                    case CitizenType.BerryPicker:
                        if (_workerPlaceQueries[workerDistributionPriority[i].Type].IsEmpty) break;
                        Dependency = WorkersDistributionJob<BerryPicker>.Schedule(Dependency, workerDistributionPriority[i].Type, _workerPlaceQueries, _citizensViewUtility, jobData, buildingProcessVisualsUtility, _navigationUtility);
                        break;

                    case CitizenType.Steelmaker:
                        if (_workerPlaceQueries[workerDistributionPriority[i].Type].IsEmpty) break;
                        Dependency = WorkersDistributionJob<Steelmaker>.Schedule(Dependency, workerDistributionPriority[i].Type, _workerPlaceQueries, _citizensViewUtility, jobData, buildingProcessVisualsUtility, _navigationUtility);
                        break;

                    case CitizenType.SoulBlacksmith:
                        if (_workerPlaceQueries[workerDistributionPriority[i].Type].IsEmpty) break;
                        Dependency = WorkersDistributionJob<SoulBlacksmith>.Schedule(Dependency, workerDistributionPriority[i].Type, _workerPlaceQueries, _citizensViewUtility, jobData, buildingProcessVisualsUtility, _navigationUtility);
                        break;

                    case CitizenType.Farmer:
                        if (_workerPlaceQueries[workerDistributionPriority[i].Type].IsEmpty) break;
                        Dependency = WorkersDistributionJob<Farmer>.Schedule(Dependency, workerDistributionPriority[i].Type, _workerPlaceQueries, _citizensViewUtility, jobData, buildingProcessVisualsUtility, _navigationUtility);
                        break;

                    case CitizenType.Fisher:
                        if (_workerPlaceQueries[workerDistributionPriority[i].Type].IsEmpty) break;
                        Dependency = WorkersDistributionJob<Fisher>.Schedule(Dependency, workerDistributionPriority[i].Type, _workerPlaceQueries, _citizensViewUtility, jobData, buildingProcessVisualsUtility, _navigationUtility);
                        break;

                    case CitizenType.InnKeeper:
                        if (_workerPlaceQueries[workerDistributionPriority[i].Type].IsEmpty) break;
                        Dependency = WorkersDistributionJob<InnKeeper>.Schedule(Dependency, workerDistributionPriority[i].Type, _workerPlaceQueries, _citizensViewUtility, jobData, buildingProcessVisualsUtility, _navigationUtility);
                        break;

                    case CitizenType.WorkShopWorker:
                        if (_workerPlaceQueries[workerDistributionPriority[i].Type].IsEmpty) break;
                        Dependency = WorkersDistributionJob<WorkShopWorker>.Schedule(Dependency, workerDistributionPriority[i].Type, _workerPlaceQueries, _citizensViewUtility, jobData, buildingProcessVisualsUtility, _navigationUtility);
                        break;

                    case CitizenType.StoneCutter:
                        if (_workerPlaceQueries[workerDistributionPriority[i].Type].IsEmpty) break;
                        Dependency = WorkersDistributionJob<StoneCutter>.Schedule(Dependency, workerDistributionPriority[i].Type, _workerPlaceQueries, _citizensViewUtility, jobData, buildingProcessVisualsUtility, _navigationUtility);
                        break;

                    case CitizenType.Doctor:
                        if (_workerPlaceQueries[workerDistributionPriority[i].Type].IsEmpty) break;
                        Dependency = WorkersDistributionJob<Doctor>.Schedule(Dependency, workerDistributionPriority[i].Type, _workerPlaceQueries, _citizensViewUtility, jobData, buildingProcessVisualsUtility, _navigationUtility);
                        break;

                    case CitizenType.Researcher:
                        if (_workerPlaceQueries[workerDistributionPriority[i].Type].IsEmpty) break;
                        Dependency = WorkersDistributionJob<Researcher>.Schedule(Dependency, workerDistributionPriority[i].Type, _workerPlaceQueries, _citizensViewUtility, jobData, buildingProcessVisualsUtility, _navigationUtility);
                        break;
                }
            }
        }

        /// <summary>
        /// The limit-change job is scheduled only in ticks where a
        /// WorkersDistributionLimitChangeCommand singleton exists. __query_5 then supplies its
        /// entity so the job can read the command parameter.
        /// </summary>
        private void HandleChangeEmploymentCommands(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer.ParallelWriter parallelChangeBuffer)
        {
            if (!HasSingleton<WorkersDistributionLimitChangeCommand>()) return;

            var changeLimitCommandEntity = __query_5.GetSingletonEntity();
            WorkerDistribution_HandleEmploymentChangeCommand_Execute(gameStateArchetypesStorage, parallelChangeBuffer, changeLimitCommandEntity);
        }

        private void HandleWorkerPlaceDestroy(EntityCommandBuffer.ParallelWriter parallelChangeBuffer)
        {
            WorkerDistribution_HandleWorkerPlaceDestroy_Execute(parallelChangeBuffer);
        }

        /// <summary>
        /// Both cursors are reset on the main thread before the copy job is scheduled, so every
        /// tick's distribution starts from the beginning of the freshly rebuilt list.
        /// </summary>
        private void CopyFreeCitizensToList(NativeArray<Entity> freeCitizensArray, NativeList<Entity> freeCitizensList)
        {
            _lastFreeCitizenIndex.Value = 0;
            _lastFreeCitizenWithDelayIndex.Value = 0;

            Dependency = CopyFreeCitizensArrayToList.Schedule(this, Dependency, _lastFreeCitizenIndex, _lastFreeCitizenWithDelayIndex, freeCitizensArray, freeCitizensList);
        }

        /// <summary>
        /// Shared template for each building kind. A building must be a worker place with
        /// employment data and must not be under construction, requested for destruction or queued
        /// for delayed destroy.
        /// </summary>
        private EntityQuery InitializeWorkerPlaceQuery<T>() where T : struct, IComponentData
        {
            return GetEntityQuery(new[]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadOnly<T>(),
                        ComponentType.ReadOnly<WorkerPlace>(),
                        ComponentType.ReadOnly<BuildingBase>(),
                        ComponentType.ReadOnly<WorkersEmployment>(),
                    },
                    None = new ComponentType[]
                    {
                        ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                        ComponentType.ReadOnly<BuildingDestroyRequest>(),
                        ComponentType.ReadOnly<DelayedDestroy>(),
                    },
                },
            });
        }

        private void WorkerDistribution_HandleEmploymentChangeCommand_Execute(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer.ParallelWriter parallelChangeBuffer, Entity changeLimitCommandEntity)
        {
            // Refreshing the cached handle is required before it is put into a job in this frame.
            __Components_RawComponents_WorkersEmployment_RW_ComponentTypeHandle.Update(this);
			var query = WorkerDistribution_HandleEmploymentChangeCommand_Query;
            var job = new WorkerDistribution_HandleEmploymentChangeCommand_Job
            {
                gameStateArchetypesStorage = gameStateArchetypesStorage,
                parallelChangeBuffer = parallelChangeBuffer,
                changeLimitCommandEntity = changeLimitCommandEntity,
                __eTypeHandle = GetEntityTypeHandle(),
                __employmentDataTypeHandle = __Components_RawComponents_WorkersEmployment_RW_ComponentTypeHandle,
                __Components_Commands_CommandParameterData_FromEntity = GetComponentDataFromEntity<CommandParameterData>(true),
            }.ScheduleParallel(query, Dependency);
            Dependency = job;
        }

        /// <summary>
        /// Applies the pending worker-limit command to every selected worker building in parallel,
        /// changing WorkersEmployment.currentLimit in place and queueing audio and game-state
        /// updates through the parallel command buffer.
        /// </summary>
        [BurstCompile]
        [NoAlias]
        internal struct WorkerDistribution_HandleEmploymentChangeCommand_Job : IJobEntityBatchWithIndex
        {
            public GameStateArchetypesStorage gameStateArchetypesStorage;
            public EntityCommandBuffer.ParallelWriter parallelChangeBuffer;
            public Entity changeLimitCommandEntity;
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
			public ComponentTypeHandle<WorkersEmployment> __employmentDataTypeHandle;
			[ReadOnly] public ComponentDataFromEntity<Components.Commands.CommandParameterData> __Components_Commands_CommandParameterData_FromEntity;

			/// <summary>
			/// The limit is always kept within 0 to workerPoints length. For example, with 4 worker
			/// points and a current limit of 4, AddWorker gives clamp(5, 0, 4) = 4. With a current
			/// limit of 0, RemoveWorker gives clamp(-1, 0, 4) = 0. Whenever the resulting limit is
			/// 0, a BuildingStop audio task entity is created, even if the limit was already 0
			/// before the command. Building and population game-state updates are queued for each
			/// processed entity.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, int entityInQueryIndex, [NoAlias]
				ref WorkersEmployment employmentData)
            {
                // The command's raw parameter is read from the single command entity and cast to
                // the action; every building in the batch applies the same action.
                var changeAction = (BuildingWorkerActionType)__Components_Commands_CommandParameterData_FromEntity[changeLimitCommandEntity].parameter;
                ref var limit = ref employmentData.workerPoints.Value;

                switch (changeAction)
                {
                    case BuildingWorkerActionType.AddWorker:
                        employmentData.currentLimit = math.clamp(employmentData.currentLimit + 1, 0, limit.Length);
                        break;
                    case BuildingWorkerActionType.RemoveWorker:
                        employmentData.currentLimit = math.clamp(employmentData.currentLimit - 1, 0, limit.Length);
                        break;
                    case BuildingWorkerActionType.FillWorkers:
                        employmentData.currentLimit = limit.Length;
                        break;
                    case BuildingWorkerActionType.CleanWorkers:
                        employmentData.currentLimit = 0;
                        break;
                }

                if (employmentData.currentLimit == 0)
                {
                    parallelChangeBuffer.AddComponent<PlayActionAudioTask>(entityInQueryIndex, parallelChangeBuffer.CreateEntity(entityInQueryIndex), new()
                    {
                        audioActionAudioType = Audio.ActionAudioEventType.BuildingStop,
                    });
                }

                gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, parallelChangeBuffer, GameStateUpdateTaskType.Buildings);
                gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, parallelChangeBuffer, GameStateUpdateTaskType.Population);
            }

            /// <summary>
            /// Each entity's index in the query is the batch's first index plus its position in the
            /// chunk, so every entity gets a unique sort key for the parallel command buffer. For
            /// example, a chunk starting at 128 gives its third entity key 130.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
				var entityPtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
				var employmentDataPtr = InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<WorkersEmployment>(chunk, __employmentDataTypeHandle);
				for (int entityIndex = 0; entityIndex != chunk.Count; entityIndex++)
				{
					var entityInQueryIndex = indexOfFirstEntityInQuery + entityIndex;
					OriginalLambdaBody(InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(entityPtr, entityIndex), entityInQueryIndex, ref InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<WorkersEmployment>(employmentDataPtr, entityIndex));
				}
            }
        }

        /// <summary>
        /// Scheduled in parallel over buildings that carry BuildingDestroyRequest; the WorkerPlace
        /// buffers are requested read-only here.
        /// </summary>
        private void WorkerDistribution_HandleWorkerPlaceDestroy_Execute(EntityCommandBuffer.ParallelWriter parallelChangeBuffer)
        {
			var query = WorkerDistribution_HandleWorkerPlaceDestroy_Query;
            var job = new WorkerDistribution_HandleWorkerPlaceDestroy_Job
            {
                parallelChangeBuffer = parallelChangeBuffer,
                __eTypeHandle = GetEntityTypeHandle(),
                __workerPlaceTypeHandle = GetBufferTypeHandle<WorkerPlace>(true),
            }.ScheduleParallel(query, Dependency);
            Dependency = job;
        }

        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();

            // Only Selected buildings are matched, so the limit command affects whatever buildings
            // are currently selected, excluding unit trainers and buildings being built or
            // destroyed.
            WorkerDistribution_HandleEmploymentChangeCommand_Query = GetEntityQuery(new[]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadOnly<WorkerPlace>(),
                        ComponentType.ReadOnly<BuildingBase>(),
                        ComponentType.ReadOnly<Selected>(),
                        ComponentType.ReadWrite<WorkersEmployment>(),
                    },
                    None = new ComponentType[]
                    {
                        ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                        ComponentType.ReadOnly<BuildingDestroyRequest>(),
                        ComponentType.ReadOnly<DelayedDestroy>(),
                        ComponentType.ReadOnly<UnitTrainer>(),
                    },
                },
            });

            // Unlike the worker-place queries, this one requires BuildingDestroyRequest, so it
            // catches buildings exactly while a destruction is pending.
            WorkerDistribution_HandleWorkerPlaceDestroy_Query = GetEntityQuery(new[]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadOnly<WorkerPlace>(),
                        ComponentType.ReadOnly<WorkersEmployment>(),
                        ComponentType.ReadOnly<BuildingBase>(),
                        ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    },
                    None = new ComponentType[]
                    {
                        ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                        ComponentType.ReadOnly<DelayedDestroy>(),
                    },
                },
            });

            // The single-component queries 2 to 5 back the singleton reads of session time, random
            // generator, priority buffer and limit-change command in the update path.
            __query_2 = GetEntityQuery(new[]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[] { ComponentType.ReadOnly<CurrentSessionTimeSingleton>() },
                },
            });

            __query_3 = GetEntityQuery(new[]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[] { ComponentType.ReadOnly<ThreadRandomSingleton>() },
                },
            });

            __query_4 = GetEntityQuery(new[]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[] { ComponentType.ReadOnly<WorkersPriorityBuffer>() },
                },
            });

            __query_5 = GetEntityQuery(new[]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[] { ComponentType.ReadOnly<WorkersDistributionLimitChangeCommand>() },
                },
            });

            // Passing false requests a writable handle, because the limit-change job changes
            // WorkersEmployment in place.
            __Components_RawComponents_WorkersEmployment_RW_ComponentTypeHandle = GetComponentTypeHandle<WorkersEmployment>(false);
        }

        /// <summary>
        /// For each building being destroyed, fires every worker recorded in its WorkerPlace
        /// buffer. Commands are recorded under the building's entityInQueryIndex.
        /// </summary>
        [BurstCompile]
        [NoAlias]
        internal struct WorkerDistribution_HandleWorkerPlaceDestroy_Job : IJobEntityBatchWithIndex
        {
            public EntityCommandBuffer.ParallelWriter parallelChangeBuffer;
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
			public BufferTypeHandle<WorkerPlace> __workerPlaceTypeHandle;

			/// <summary>
			/// Every buffer entry is handed to WorkersUtility.ProcessFireCitizen with the same sort
			/// key, so all firings for one building share that building's ordering slot. An empty
			/// buffer records nothing.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, int entityInQueryIndex, DynamicBuffer<WorkerPlace> workerPlace)
            {
                for (int i = 0; i < workerPlace.Length; i++)
                {
                    WorkersUtility.ProcessFireCitizen(parallelChangeBuffer, entityInQueryIndex, workerPlace[i].Worker);
                }
            }

            /// <summary>
            /// Buffers are fetched through a chunk buffer accessor indexed by the entity's position
            /// in the chunk. The sort key is computed the same way as in the limit-change job.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
				var entityPtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
				var workerPlacePtr = chunk.GetBufferAccessor(__workerPlaceTypeHandle);
				for (int entityIndex = 0; entityIndex != chunk.Count; entityIndex++)
				{
					var entityInQueryIndex = indexOfFirstEntityInQuery + entityIndex;
					OriginalLambdaBody(InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(entityPtr, entityIndex), entityInQueryIndex, workerPlacePtr[entityIndex]);
				}
            }
        }
    }
}
