/*
 * Runs the army training loop for military buildings. Each frame it empties the queues of
 * destroyed trainers, turns selected units back into citizens on a disband command, and queues
 * UnitTrainingProcess entries for a train command. It also cancels entries on request and advances
 * the head entry of each queue until that entry spawns a unit. Structural changes go through the
 * shared change and destroy command buffers. Spending and refunds go through one persistent
 * ResourcesChangeTracker, which is opened by ScheduleBeginUpdateResource before the handlers and
 * closed by ScheduleEndUpdateResource after them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Attributes;
using Components;
using Components.Commands;
using Components.Commands.UnitCommands;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.RawComponents.ResearchComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Structs;
using Components.SystemStateComponents;
using Door407.Integrations.Runtime;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.ConfigOverrides;
using Systems.GameStateSystems;
using Systems.IndicatorsSystems;
using Systems.InputSystems;
using Systems.WorkersDistribution;
using UI.HelpersStorage;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.EntityCommands;
using Utility.NativeContainers;
using Utility.EnumsStorage;

namespace Systems
{
    /// <summary>
    /// Runs in the initialization group for the default faction. OnCreateSimulation makes it update
    /// only while the game-running and settings singletons exist and some entity matches
    /// _trainUpdateQuery.
    /// </summary>
    [FactionSystem(MissionConfiguration.GameFaction.Default)]
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public class ArmyTrainingSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Matches any entity carrying UnitDisbandCommand. It only gates the disband step; the
        /// disband job itself runs over the selected units matched by
        /// ArmyTrainer_HandleUnitsDisband_job_Query, not over the command entity.
        /// </summary>
        private EntityQuery _disbandQuery;

        /// <summary>
        /// Assigned in OnCreateForCompiler to the same query object as
        /// AryTrainer_Handle_Trainer_Destroy_Query. It serves as the cheap emptiness check in
        /// HandleTrainerDestroy.
        /// </summary>
        private EntityQuery _trainerDestroyQuery;

        /// <summary>
        /// Checking Barracks, Stalls, Ranges and other army building for training processes
        /// </summary>
        private EntityQuery _trainUpdateQuery;

        /// <summary>
        /// Query for not trained citizens without disease as tag needed for train commands
        /// </summary>
        private EntityQuery _unemployedCitizensWithoutDiseaseQuery;

        /// <summary>
        /// Query for not trained citizens with disease as tag needed for train commands
        /// </summary>
        private EntityQuery _unemployedCitizensWithDiseaseQuery;

        /// <summary>
        /// Trainers whose queue ProcessTrainersJob advances. An upgrading building, or one marked
        /// for delayed or requested destruction, falls out of this query, so its training time does
        /// not run during those frames.
        /// </summary>
        private EntityQuery _processTrainersJob;


        /// <summary>
        /// Tracker for resource spending and refunds. HandleTrainCommandJob, CancelTrain and the
        /// begin/end resource jobs all share it. It is allocated in OnCreateSimulation and disposed
        /// in OnDestroy.
        /// </summary>
        private NativeReference<ResourcesChangeTracker> _resourceContainer;

        /// <summary>
        /// Created in OnCreateSimulation and refreshed by Update each frame before
        /// ProcessTrainersJob is scheduled. That job receives a copy and uses it to queue moves
        /// toward the rally flag.
        /// </summary>
        private Navigation _navigationUtility;

        /// <summary>
        /// Supplies the unemployed man and woman view references used when disbanding. It is
        /// created lazily in OnStartRunning and disposed in OnDestroy.
        /// </summary>
        private CitizensViewUtility _citizensViewUtility;

        /// <summary>
        /// Every building with a UnitTrainingProcess buffer. The clear job removes the buffer,
        /// Progress and process visuals from those whose queue has become empty.
        /// </summary>
        private EntityQuery Clear_train_processes_job_Query;
        /// <summary>
        /// Trainers with a queue that received a BuildingDestroyRequest. Delayed destroys and
        /// construction sites are excluded.
        /// </summary>
        private EntityQuery AryTrainer_Handle_Trainer_Destroy_Query;
        /// <summary>
        /// Selected own units that can be turned back into citizens. Summoned, enemy, dead,
        /// exploded and delayed-destroy units are excluded.
        /// </summary>
        private EntityQuery ArmyTrainer_HandleUnitsDisband_job_Query;
        private EntityQuery ArmyTrainer_HandleTrainCancelCommandJob_Query;
        /// <summary>
        /// Singleton and command queries built in OnCreateForCompiler. The train and cancel command
        /// queries give the command entity whose CommandParameterData holds the unit id or queue
        /// index.
        /// </summary>
        private EntityQuery _threadRandomQuery;
        private EntityQuery _sessionTimeQuery;
        private EntityQuery _trainCommandQuery;
        private EntityQuery _trainCancelCommandQuery;
        /// <summary>
        /// Read-only type handles cached once in OnCreateForCompiler. Each is refreshed with
        /// Update(this) right before a job uses it, as cached handles must be updated every frame
        /// before use.
        /// </summary>
        private ComponentTypeHandle<BuildingDestroyRequest> __Components_RawComponents_BuildingDestroyRequest_RO_ComponentTypeHandle;
        private ComponentTypeHandle<Translation> __Unity_Transforms_Translation_RO_ComponentTypeHandle;
        private ComponentTypeHandle<Rotation> __Unity_Transforms_Rotation_RO_ComponentTypeHandle;
        private ComponentTypeHandle<LocalToWorld> __Unity_Transforms_LocalToWorld_RO_ComponentTypeHandle;
        private ComponentTypeHandle<Health> __Components_Health_RO_ComponentTypeHandle;
        private ComponentTypeHandle<Citizen> __Components_Citizen_RO_ComponentTypeHandle;
        
        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            _disbandQuery = GetEntityQuery(typeof(UnitDisbandCommand));

            // Union of two descriptions. The first matches finished entities with a training queue
            // or any train, cancel or disband command. The second matches trainers with a queue
            // that got a BuildingDestroyRequest and no DelayedDestroy. RequireForUpdate below uses
            // this query, so the system sleeps when neither description matches.
            _trainUpdateQuery = GetEntityQuery(
                new EntityQueryDesc
                {
                    Any = new ComponentType[]
                    {
                        ComponentType.ReadOnly<UnitTrainingProcess>(),
                        ComponentType.ReadOnly<UnitTrainCommand>(),
                        ComponentType.ReadOnly<UnitTrainCancelCommand>(),
                        ComponentType.ReadOnly<UnitDisbandCommand>()
                    },
                    None = new ComponentType[]
                        { ComponentType.ReadOnly<CurrentBuildingForConstruction>(), ComponentType.ReadOnly<InConstruction>() }
                },
                new EntityQueryDesc
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadOnly<BuildingDestroyRequest>(), ComponentType.ReadOnly<UnitTrainingProcess>(),
                        ComponentType.ReadOnly<UnitTrainer>()
                    },
                    None = new ComponentType[]
                    {
                        ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<CurrentBuildingForConstruction>()
                    }
                }
            );

            // Training candidates: unemployed, not units, not dead, not in training and not
            // ghosts. Healthy citizens are kept apart from sick ones so that ProcessCitizen can
            // draw from the healthy pool first.
            _unemployedCitizensWithoutDiseaseQuery = GetEntityQuery(
                new EntityQueryDesc
                {
                    None = new ComponentType[]
                    {
                        typeof(Unit), typeof(Dead), typeof(Disease), typeof(InTraining), typeof(GhostCitizen)
                    },
                    All = new ComponentType[]
                    {
                        typeof(Unemployed)
                    }
                }
            );

            // The same filter restricted to diseased citizens. It is the fallback pool once the
            // healthy pool is too small.
            _unemployedCitizensWithDiseaseQuery = GetEntityQuery(
                new EntityQueryDesc
                {
                    None = new ComponentType[] { typeof(Unit), typeof(Dead), typeof(InTraining), typeof(GhostCitizen) },
                    All = new ComponentType[]
                    {
                        typeof(Unemployed), typeof(Disease)
                    }
                }
            );

            // OnUpdateSimulation reads these singletons with GetSingleton, so the system is kept
            // from updating until both exist.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();

            RequireForUpdate(_trainUpdateQuery);

            // Allocated once. The begin and end resource jobs read and write this same reference
            // every frame.
            _resourceContainer = new NativeReference<ResourcesChangeTracker>(Allocator.Persistent);

            // Write access to the queue buffer and Progress is declared here. ProcessTrainersJob
            // decrements TimeToTrainingEnd and writes progress back through this query.
            _processTrainersJob = GetEntityQuery(
                new EntityQueryDesc
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadWrite<UnitTrainingProcess>(),
                        ComponentType.ReadWrite<Progress>(),
                        ComponentType.ReadOnly<BuildingBase>(),
                        ComponentType.ReadOnly<Translation>(),
                        ComponentType.ReadOnly<UnitTrainer>(),
                        ComponentType.ReadOnly<Rotation>()
                    },

                    None = new ComponentType[]
                    {
                        ComponentType.ReadOnly<InUpgrade>(), ComponentType.ReadOnly<DelayedDestroy>(),
                        ComponentType.ReadOnly<BuildingDestroyRequest>()
                    }
                });

            _navigationUtility = Navigation.Initialize(this);
        }
        
        [ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            // OnStartRunning can run again after the system stops and restarts. Keeping the
            // existing utility avoids creating it twice.
            if (_citizensViewUtility.IsCreated)
            {
                return;
            }

            _citizensViewUtility = CitizensViewUtility.Initialize(this);
        }
        
        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            // Each container is disposed only if it was created. The view utility, for example,
            // exists only after the system has started running.
            if (_resourceContainer.IsCreated)
            {
                _resourceContainer.Dispose();
            }

            if (_citizensViewUtility.IsCreated)
            {
                _citizensViewUtility.Dispose();
            }
        }
        
        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // Random state and session time are read once and shared by every handler this frame.
            // They feed timers such as Hungry, Homeless and Dead.
            var random = _threadRandomQuery.GetSingleton<ThreadRandomSingleton>().Random;
            var elapsedTime = _sessionTimeQuery.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;

            // Structural changes are recorded here and played back later, so later steps of this
            // frame do not see them. The parallel writer is used only by the clear job, which runs
            // with ScheduleParallel.
            var changeBuffer = ChangeCommandBuffer;
            var destroyBuffer = DestroyCommandBuffer;
            var changeBufferParallel = ChangeCommandBuffer.AsParallelWriter();

            var settings = this.GetSingleton<CurrentSettingsSingleton>();
            var prefabsMap = this.GetSingleton<PrefabsMapSingleton>().prefabsMap;
            var buildingProcessVisualsUtility = BuildingProcessVisualsUtility.Initialize(this);
            // Read of the shared friendly global map. A read dependency is combined before
            // ProcessTrainersJob and registered again after the last job.
            var globalMap = SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapFriendlySingleton>(this);
            var barFillPercentDataRW = GetComponentDataFromEntity<BarFillPercent>();
            var gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();
            var housemateBufferRW = GetBufferFromEntity<Housemate>();
            var ghostCitizenReferenceRO = GetBufferFromEntity<GhostCitizenReference>(true);
            // Mission hunger window used to draw new Hungry end times for spawned units and for
            // citizens made by disbanding.
            var hungryRange = settings.missionDifficultyConfiguration.citizensLifecycleConfig.hungryRange;

            // Opens the resource tracker before any handler spends or refunds. The matching
            // ScheduleEndUpdateResource at the end of this method closes it, so every resource
            // change must be scheduled between the two.
            Dependency = ResourceUtility.ScheduleBeginUpdateResource(this, _resourceContainer, Dependency);
            // True only in sandbox missions whose override enables the free construction and train
            // cheat. It is passed on to PriceBase.Value when refunds are computed.
            bool freeConstructionAndTrain =
                settings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox &&
                settings.sandboxOverride is { cheats: { freeConstructionAndTrain: true } };
            // The steps run in order, chained through Dependency. First destroyed trainers are
            // emptied and refunded, then disbands are handled, then train commands and cancels are
            // queued, and training is advanced last.
            HandleTrainerDestroy(gameStateArchetypesStorage, changeBuffer, housemateBufferRW, elapsedTime,
                _resourceContainer, random, freeConstructionAndTrain);
            HandleUnitsDisband(gameStateArchetypesStorage, changeBuffer, destroyBuffer, settings,
                ghostCitizenReferenceRO, prefabsMap, elapsedTime, hungryRange, random);
            HandleTrainCommands(gameStateArchetypesStorage, changeBuffer, _resourceContainer, elapsedTime);
            HandleCancelTrainCommand(gameStateArchetypesStorage, changeBuffer, _resourceContainer, elapsedTime,
                freeConstructionAndTrain);

            // Research training-speed bonuses keyed by unit id. ProcessTrainersJob reads them,
            // which is why the research container's read dependency is combined first.
            var trainModify = this.GetSingleton<ResearchContainerSingleton>().Container.TrainingTimeModify;
            _navigationUtility.Update(this);
            Dependency =
                SharedNativeContainersUtility
                    .GetReadDependency<ResearchContainerSingleton>(this, Dependency);
            Dependency =
                SharedNativeContainersUtility
                    .GetReadDependency<GlobalMapFriendlySingleton>(this, Dependency);
            Dependency = ProcessTrainersJob.Schedule(this, _processTrainersJob, Dependency, changeBuffer,
                destroyBuffer, prefabsMap, trainModify, globalMap, buildingProcessVisualsUtility,
                barFillPercentDataRW, housemateBufferRW, gameStateArchetypesStorage, elapsedTime, hungryRange,
                _navigationUtility, random);
            // Skipped on frames that carry a train command. On such a frame a building whose queue
            // is empty keeps its buffer and Progress until a frame without a command.
            if (!HasSingleton<UnitTrainCommand>())
            {
                Clear_train_processes_job_Execute(changeBufferParallel, buildingProcessVisualsUtility,
                    gameStateArchetypesStorage);
            }

            // Closes the update opened at the start of this method. It runs after every job that
            // touches _resourceContainer has been chained into Dependency.
            Dependency = ResourceUtility.ScheduleEndUpdateResource(this, _resourceContainer, ChangeCommandBuffer, Dependency);

            // Registers this frame's jobs as readers of both shared containers, so later writers
            // of those containers wait for them.
            SharedNativeContainersUtility.AddReadDependency<GlobalMapFriendlySingleton>(this, Dependency);
            SharedNativeContainersUtility.AddReadDependency<ResearchContainerSingleton>(this, Dependency);
        }
        
        private void HandleTrainerDestroy(
            GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer changeBuffer,
            BufferFromEntity<Housemate> housematesBuffer,
            float elapsedTime, NativeReference<ResourcesChangeTracker> resourceContainer, ThreadRandom random,
            bool freeConstructionAndTrain)
        {
            // With no trainer being destroyed, the component lookups and the job are skipped.
            if (_trainerDestroyQuery.IsEmptyIgnoreFilter)
            {
                return;
            }

            // All lookups are read-only. CancelTrain only reads them and records every change in
            // the command buffer.
            var translationsData = GetComponentDataFromEntity<Translation>(true);
            var homelessData = GetComponentDataFromEntity<Homeless>(true);
            var diseaseData = GetComponentDataFromEntity<Disease>(true);
            var pricesData = GetComponentDataFromEntity<PriceBase>(true);
            var hungryData = GetComponentDataFromEntity<Hungry>(true);
            var coldData = GetComponentDataFromEntity<Cold>(true);
            var parentBuildingStateData = GetComponentDataFromEntity<ParentBuildingState>(true);
            var prefabMap = GameState.PrefabsMap;

            AryTrainer_Handle_Trainer_Destroy_Execute(gameStateArchetypesStorage, changeBuffer, housematesBuffer,
                elapsedTime, resourceContainer, random, freeConstructionAndTrain, translationsData, homelessData,
                diseaseData, pricesData, hungryData, coldData, parentBuildingStateData, prefabMap);
        }

        private void HandleUnitsDisband(GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer changeBuffer,
            EntityCommandBuffer destroyBuffer, CurrentSettingsSingleton settings,
            BufferFromEntity<GhostCitizenReference> ghostCitizenReferenceRO,
            NativeParallelHashMap<int, Entity> prefabsMap,
            float elapsedTime, float2 hungryRange, ThreadRandom random)
        {
            // With no disband command present, nothing is scheduled.
            if (_disbandQuery.IsEmptyIgnoreFilter)
            {
                return;
            }

            // View references for unemployed men and women. The job picks one of them per
            // disbanded unit by a random coin flip.
            var manPref = _citizensViewUtility.GetViewReference(CitizenType.Unemployed, true);
            var womanPref = _citizensViewUtility.GetViewReference(CitizenType.Unemployed, false);
            var homelessRange = settings.missionDifficultyConfiguration.citizensLifecycleConfig.homelessRange;
            // Gives each unit's research-adjusted max health. The job uses it to keep the same
            // health fraction in the new citizen.
            var healthAffectUtility =
                ResearchAffectUtility<ResearchHealthAffectData, HealthBase, HealthBaseData>.Get(this);

            // A read-write housemate lookup, because the job edits the home's buffer directly when
            // swapping the unit for the new citizen.
            var housemateBufferRW = GetBufferFromEntity<Housemate>();
            ArmyTrainer_HandleUnitsDisband_job_Execute(gameStateArchetypesStorage, changeBuffer, destroyBuffer,
                ghostCitizenReferenceRO, prefabsMap, elapsedTime, hungryRange, random, manPref, womanPref,
                homelessRange,
                healthAffectUtility, housemateBufferRW);
        }

        private void HandleTrainCommands(GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer buffer,
            NativeReference<ResourcesChangeTracker> resourceContainer, float elapsedTime)
        {
            // Nothing happens on frames without a train command. GetSingletonEntity below requires
            // exactly one such command entity.
            if (!HasSingleton<UnitTrainCommand>())
            {
                return;
            }
            
            var command = _trainCommandQuery.GetSingletonEntity();
            // The command's parameter is the id of the unit to train.
            var unitID = GetComponent<CommandParameterData>(command).parameter;
            // Shop states of the selected trainer type, keyed by unit id. Each value carries the
            // buy price and the training time used by HandleTrainCommandJob.
            var selectedBuildingPrefabTypeShops = GameState.GetShopStatesByType(GameState.SelectedBuildingsState.currentTrainerType);
            var selectedBuildingPrefabTypeShopsKeys = selectedBuildingPrefabTypeShops.GetKeyArray(Allocator.Temp);

            // Both pools are gathered asynchronously into TempJob arrays. Their handles are folded
            // into Dependency so the copy job waits for the data.
            var healthyCitizens = _unemployedCitizensWithoutDiseaseQuery.ToEntityArrayAsync(Allocator.TempJob, out var healthyCitizenEntitiesJobHandle);
            Dependency = JobHandle.CombineDependencies(healthyCitizenEntitiesJobHandle, Dependency);
            var citizensWithDisease = _unemployedCitizensWithDiseaseQuery.ToEntityArrayAsync(Allocator.TempJob, out var sickCitizenEntitiesJobHandle);
            Dependency = JobHandle.CombineDependencies(sickCitizenEntitiesJobHandle, Dependency);
            // Lists are used instead of arrays because HandleTrainCommandJob removes citizens from
            // the front as it assigns them.
            var healthyCitizensList = new NativeList<Entity>(Allocator.TempJob);
            var sickCitizensList = new NativeList<Entity>(Allocator.TempJob);

            ArmyTrainingSystem_LambdaJob_4_Execute(healthyCitizens, citizensWithDisease, healthyCitizensList,
                sickCitizensList);
            
            // Multi-map from unit id to each selected building that can train it. The job walks
            // every value stored for the commanded id.
            var entitiesForTrainByUnit = GameState.EntitiesForTrainByUnitID;
            // Records buildings that were given a UnitTrainingProcess buffer through the command
            // buffer this frame. Such additions are not visible to HasComponent until playback, so
            // this set stops a second AddBuffer on the same building.
            var hasBuffers = new NativeParallelHashSet<Entity>(entitiesForTrainByUnit.Capacity, Allocator.TempJob);

            // Shop keys are unique, so the job is scheduled at most once. It is scheduled only if
            // the selected trainer type sells the commanded unit.
            foreach (var key in selectedBuildingPrefabTypeShopsKeys)
            {
                if (key != unitID)
                {
                    continue;
                }

                Dependency = HandleTrainCommandJob.Schedule(this, Dependency, key, elapsedTime,
                    gameStateArchetypesStorage, buffer, resourceContainer,
                    selectedBuildingPrefabTypeShops, entitiesForTrainByUnit, healthyCitizensList, sickCitizensList,
                    hasBuffers);
            }

            // Every temporary container is released by a job chained after HandleTrainCommandJob,
            // so each one stays alive while that job runs.
            Dependency = healthyCitizens.Dispose(Dependency);
            Dependency = citizensWithDisease.Dispose(Dependency);
            Dependency = healthyCitizensList.Dispose(Dependency); 
            Dependency = sickCitizensList.Dispose(Dependency);
            Dependency = hasBuffers.Dispose(Dependency);
        }

        private void HandleCancelTrainCommand(GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer changeBuffer, NativeReference<ResourcesChangeTracker> resourceContainer,
            float elapsedTime, bool freeConstructionAndTrain)
        {
            // Nothing happens on frames without a cancel command.
            if (!HasSingleton<UnitTrainCancelCommand>())
            {
                return;
            }

            var command = _trainCancelCommandQuery.GetSingletonEntity();
            // The parameter is the queue index to cancel. The same index is applied in each
            // selected trainer's buffer.
            var index = GetComponent<CommandParameterData>(command).parameter;
            var translationsData = GetComponentDataFromEntity<Translation>(true);
            var homelessData = GetComponentDataFromEntity<Homeless>(true);
            var diseaseData = GetComponentDataFromEntity<Disease>(true);
            var pricesData = GetComponentDataFromEntity<PriceBase>(true);
            var hungryData = GetComponentDataFromEntity<Hungry>(true);
            var coldData = GetComponentDataFromEntity<Cold>(true);
            var parentBuildingStateData = GetComponentDataFromEntity<ParentBuildingState>(true);
            var prefabMap = GameState.PrefabsMap;

            // Holding Shift also cancels up to four more queued entries of the same unit besides
            // the chosen one.
            var additionalRemoveCount = PlayerInputSystem.PlayerInputState.isShiftPress ? 4 : 0;
            ArmyTrainer_HandleTrainCancelCommandJob_Execute(gameStateArchetypesStorage, changeBuffer,
                resourceContainer, elapsedTime, freeConstructionAndTrain, index, translationsData, homelessData,
                diseaseData, pricesData, hungryData, coldData, parentBuildingStateData, prefabMap,
                additionalRemoveCount);
        }

        /// <summary>
        /// Returns the citizen and its ghosts from training and refunds the untrained part of the price
        /// </summary>
        private static void CancelTrain(UnitTrainingProcess process, EntityCommandBuffer changeBuffer,
            ComponentDataFromEntity<Translation> translationsData, ComponentDataFromEntity<Homeless> homelessData,
            ComponentDataFromEntity<Disease> diseaseData, ComponentDataFromEntity<PriceBase> pricesData,
            ComponentDataFromEntity<Hungry> hungryData, ComponentDataFromEntity<Cold> coldData,
            ComponentDataFromEntity<ParentBuildingState> parentBuildingStateData,
            NativeReference<ResourcesChangeTracker> resourceContainer, NativeParallelHashMap<int, Entity> prefabsMap,
            CommandBufferCommands changeBufferCommands, float elapsedTime, bool freeConstructionAndTrain)
        {
            // citizenPosition is where the citizen and every ghost go when they have no home with
            // a Translation. It is read before any change is recorded.
            var citizenEntity = process.CitizenEntity;
            var citizenPosition = translationsData[citizenEntity].Value.xz;
            // Each ghost loses GhostCitizen and gets its indicators and timers back the same way
            // as the main citizen.
            for (int i = 0; i < process.GhostsLength; i++)
            {
                changeBuffer.RemoveComponent<GhostCitizen>(process.GetGhost(i));
                ProcessCancelTrainCitizen(process.GetGhost(i), changeBuffer, translationsData, homelessData,
                    diseaseData, hungryData, coldData, parentBuildingStateData, changeBufferCommands, elapsedTime,
                    citizenPosition);
            }

            // Removing InTraining makes the citizen match the unemployed queries again once the
            // buffer plays back.
            changeBuffer.RemoveComponent<InTraining>(citizenEntity);
            ProcessCancelTrainCitizen(citizenEntity, changeBuffer, translationsData, homelessData, diseaseData,
                hungryData, coldData, parentBuildingStateData, changeBufferCommands, elapsedTime, citizenPosition);

            // Refund example: with 5 of 20 seconds left, remainingPart is 0.25, so the price from
            // PriceBase is scaled by 0.25 through MultiplyWithCeilRounding. The tracker value is a
            // copy, so it must be stored back or the refund is lost.
            var prefab = prefabsMap[process.UnitId];
            var remainingPart = process.TimeToTrainingEnd / process.FullTime;
            var refund = pricesData[prefab].Value(freeConstructionAndTrain);
            refund = refund.MultiplyWithCeilRounding(remainingPart);
            var resource = resourceContainer.Value;
            resource.AddToCurrent(refund);
            resourceContainer.Value = resource;
        }

        /// <summary>
        /// Brings one citizen back from the parked training position. The citizen goes to its
        /// home's position when that home has a Translation, otherwise to citizenTranslation. Every
        /// status it carries gets its map or UI indicator added again.
        /// </summary>
        private static void ProcessCancelTrainCitizen(Entity citizen, EntityCommandBuffer changeBuffer,
            ComponentDataFromEntity<Translation> translationsData, ComponentDataFromEntity<Homeless> homelessData,
            ComponentDataFromEntity<Disease> diseaseData, ComponentDataFromEntity<Hungry> hungryData,
            ComponentDataFromEntity<Cold> coldData,
            ComponentDataFromEntity<ParentBuildingState> parentBuildingStateData,
            CommandBufferCommands changeBufferCommands, float elapsedTime, float2 citizenTranslation)
        {
            if (parentBuildingStateData.HasComponent(citizen))
            {
                var parentBuilding = parentBuildingStateData[citizen].value;
                if (translationsData.HasComponent(parentBuilding))
                {
                    citizenTranslation = translationsData[parentBuilding].Value.xz;
                }
            }

            if (hungryData.HasComponent(citizen))
            {
                // ProcessCitizen stored only the remaining hunger time when training began, and
                // adding elapsedTime turns it back into an end time. Example: an end time of 130
                // at time 100 was stored as 30, and cancelling at time 150 gives 180, so hunger
                // was paused during training.
                IndicatorsUtility.AddUiIndicator(changeBufferCommands, UIIndicatorType.Hungry, citizen, 0);
                changeBuffer.SetComponent(citizen,
                    new Hungry { hungryEndTime = hungryData[citizen].hungryEndTime + elapsedTime });
            }

            // Cold keeps its data. Only its UI indicator, removed when training began, is added
            // again.
            if (coldData.HasComponent(citizen))
            {
                IndicatorsUtility.AddUiIndicator(changeBufferCommands, UIIndicatorType.Cold, citizen, 0);
            }

            if (homelessData.HasComponent(citizen))
            {
                IndicatorsUtility.AddIndicator(changeBufferCommands, IndicatorType.Homeless, citizen);
                IndicatorsUtility.AddUiIndicator(changeBufferCommands, UIIndicatorType.Homeless, citizen, 0);
            }

            // The disease index selects which disease UI indicator to restore.
            if (diseaseData.HasComponent(citizen))
            {
                IndicatorsUtility.AddIndicator(changeBufferCommands, IndicatorType.Disease, citizen);
                IndicatorsUtility.AddUiIndicator(changeBufferCommands, UIIndicatorType.Disease, citizen,
                    diseaseData[citizen].Index);
            }

            // Undoes the y -999 parking set by ProcessCitizen. The flat xz point is turned into a
            // float3 by ToF3.
            changeBuffer.SetComponent(citizen, new Translation { Value = citizenTranslation.ToF3() });
        }

        /// <summary>
        /// Schedules the clear job in parallel over every building with a queue buffer. Parallel
        /// scheduling is why it records through the parallel writer, with the query index as the
        /// sort key.
        /// </summary>
        private void Clear_train_processes_job_Execute(EntityCommandBuffer.ParallelWriter changeBufferParallel,
            BuildingProcessVisualsUtility buildingProcessVisualsUtility,
            GameStateArchetypesStorage gameStateArchetypesStorage)
        {
            var job = new Clear_train_processes_job_Job
            {
                changeBufferParallel = changeBufferParallel,
                buildingProcessVisualsUtility = buildingProcessVisualsUtility,
                gameStateArchetypesStorage = gameStateArchetypesStorage,
                __eTypeHandle = GetEntityTypeHandle(),
                __trainingProcessBufferTypeHandle = GetBufferTypeHandle<UnitTrainingProcess>(true),
                __Components_RawComponents_Progress_FromEntity = GetComponentDataFromEntity<Progress>(true)
            };
            Dependency = job.ScheduleParallel(Clear_train_processes_job_Query, Dependency);
        }

        private void AryTrainer_Handle_Trainer_Destroy_Execute(GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer changeBuffer, BufferFromEntity<Housemate> housematesBuffer, float elapsedTime,
            NativeReference<ResourcesChangeTracker> resourceContainer, ThreadRandom random,
            bool freeConstructionAndTrain, ComponentDataFromEntity<Translation> translationsData,
            ComponentDataFromEntity<Homeless> homelessData, ComponentDataFromEntity<Disease> diseaseData,
            ComponentDataFromEntity<PriceBase> pricesData, ComponentDataFromEntity<Hungry> hungryData,
            ComponentDataFromEntity<Cold> coldData,
            ComponentDataFromEntity<ParentBuildingState> parentBuildingStateData,
            NativeParallelHashMap<int, Entity> prefabMap)
        {
            // The cached handles are refreshed for this frame before the job copies them.
            __Components_RawComponents_BuildingDestroyRequest_RO_ComponentTypeHandle.Update(this);
            __Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);
            var job = new AryTrainer_Handle_Trainer_Destroy_Job
            {
                gameStateArchetypesStorage = gameStateArchetypesStorage,
                changeBuffer = changeBuffer,
                housematesBuffer = housematesBuffer,
                elapsedTime = elapsedTime,
                resourceContainer = resourceContainer,
                random = random,
                freeConstructionAndTrain = freeConstructionAndTrain,
                translationsData = translationsData,
                homelessData = homelessData,
                diseaseData = diseaseData,
                pricesData = pricesData,
                hungryData = hungryData,
                coldData = coldData,
                parentBuildingStateData = parentBuildingStateData,
                prefabMap = prefabMap,
                __buildingEntityTypeHandle = GetEntityTypeHandle(),
                __trainingBufferTypeHandle = GetBufferTypeHandle<UnitTrainingProcess>(false),
                __destroyRequestTypeHandle = __Components_RawComponents_BuildingDestroyRequest_RO_ComponentTypeHandle,
                __translationTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle,
                __Components_RawComponents_InTraining_FromEntity = GetComponentDataFromEntity<InTraining>(true)
            };
            // Runs single-threaded. The job writes resourceContainer and records into a plain
            // EntityCommandBuffer, and it edits housemate buffers directly.
            Dependency = job.Schedule(AryTrainer_Handle_Trainer_Destroy_Query, Dependency);
        }

        private void ArmyTrainer_HandleUnitsDisband_job_Execute(GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer changeBuffer, EntityCommandBuffer destroyBuffer,
            BufferFromEntity<GhostCitizenReference> ghostCitizenReferenceRO,
            NativeParallelHashMap<int, Entity> prefabsMap, float elapsedTime, float2 hungryRange, ThreadRandom random,
            int manPrefab, int womanPrefab, float2 homelessRange,
            ResearchAffectUtility<ResearchHealthAffectData, HealthBase, HealthBaseData> healthAffectUtility,
            BufferFromEntity<Housemate> housemateBufferRW)
        {
            // The cached handles are refreshed for this frame before the job copies them.
            __Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);
            __Unity_Transforms_Rotation_RO_ComponentTypeHandle.Update(this);
            __Unity_Transforms_LocalToWorld_RO_ComponentTypeHandle.Update(this);
            __Components_Health_RO_ComponentTypeHandle.Update(this);
            __Components_Citizen_RO_ComponentTypeHandle.Update(this);
            var job = new ArmyTrainer_HandleUnitsDisband_job_Job
            {
                gameStateArchetypesStorage = gameStateArchetypesStorage,
                changeBuffer = changeBuffer,
                destroyBuffer = destroyBuffer,
                ghostCitizenReferenceRO = ghostCitizenReferenceRO,
                prefabsMap = prefabsMap,
                elapsedTime = elapsedTime,
                hungryRange = hungryRange,
                random = random,
                manPrefab = manPrefab,
                womanPrefab = womanPrefab,
                homelessRange = homelessRange,
                healthAffectUtility = healthAffectUtility,
                housemateBufferRW = housemateBufferRW,
                __unitEntityTypeHandle = GetEntityTypeHandle(),
                __translationTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle,
                __rotationTypeHandle = __Unity_Transforms_Rotation_RO_ComponentTypeHandle,
                __localToWorldTypeHandle = __Unity_Transforms_LocalToWorld_RO_ComponentTypeHandle,
                __healthTypeHandle = __Components_Health_RO_ComponentTypeHandle,
                __citizenTypeHandle = __Components_Citizen_RO_ComponentTypeHandle,
                __Components_UnitBase_FromEntity = GetComponentDataFromEntity<UnitBase>(true),
                __Components_RawComponents_Homeless_FromEntity = GetComponentDataFromEntity<Homeless>(true),
                __Components_RawComponents_Hungry_FromEntity = GetComponentDataFromEntity<Hungry>(true),
                __Components_Cold_FromEntity = GetComponentDataFromEntity<Cold>(true),
                __Components_HealthBase_FromEntity = GetComponentDataFromEntity<HealthBase>(true),
                __Components_SystemStateComponents_ParentBuildingState_FromEntity =
                    GetComponentDataFromEntity<ParentBuildingState>(true),
                __Components_RawComponents_SquadMarker_FromEntity = GetComponentDataFromEntity<SquadMarker>(true)
            };
            // Runs single-threaded over the selected units of
            // ArmyTrainer_HandleUnitsDisband_job_Query. It writes housemate buffers directly and
            // records into plain command buffers.
            Dependency = job.Schedule(ArmyTrainer_HandleUnitsDisband_job_Query, Dependency);
        }

        private void ArmyTrainer_HandleTrainCancelCommandJob_Execute(
            GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer changeBuffer,
            NativeReference<ResourcesChangeTracker> resourceContainer, float elapsedTime,
            bool freeConstructionAndTrain, int index, ComponentDataFromEntity<Translation> translationsData,
            ComponentDataFromEntity<Homeless> homelessData, ComponentDataFromEntity<Disease> diseaseData,
            ComponentDataFromEntity<PriceBase> pricesData, ComponentDataFromEntity<Hungry> hungryData,
            ComponentDataFromEntity<Cold> coldData,
            ComponentDataFromEntity<ParentBuildingState> parentBuildingStateData,
            NativeParallelHashMap<int, Entity> prefabMap, int additionalRemoveCount)
        {
            var job = new ArmyTrainer_HandleTrainCancelCommandJob_Job
            {
                gameStateArchetypesStorage = gameStateArchetypesStorage,
                changeBuffer = changeBuffer,
                resourceContainer = resourceContainer,
                elapsedTime = elapsedTime,
                freeConstructionAndTrain = freeConstructionAndTrain,
                index = index,
                translationsData = translationsData,
                homelessData = homelessData,
                diseaseData = diseaseData,
                pricesData = pricesData,
                hungryData = hungryData,
                coldData = coldData,
                parentBuildingStateData = parentBuildingStateData,
                prefabMap = prefabMap,
                additionalRemoveCount = additionalRemoveCount,
                __unitTrainingProcessesTypeHandle = GetBufferTypeHandle<UnitTrainingProcess>(false)
            };
            // Applies the one queue index to every selected trainer that has a queue.
            Dependency = job.Schedule(ArmyTrainer_HandleTrainCancelCommandJob_Query, Dependency);
        }

        private void ArmyTrainingSystem_LambdaJob_4_Execute(NativeArray<Entity> healthyCitizens,
            NativeArray<Entity> citizensWithDisease, NativeList<Entity> healthyCitizensList,
            NativeList<Entity> citizensWithDiseaseList)
        {
            var job = new ArmyTrainingSystem_LambdaJob_4_Job
            {
                healthyCitizens = healthyCitizens,
                citizensWithDisease = citizensWithDisease,
                healthyCitizensList = healthyCitizensList,
                citizensWithDiseaseList = citizensWithDiseaseList
            };
            // Runs as a job so that it waits, through Dependency, for the asynchronous query
            // arrays to be filled.
            Dependency = job.Schedule(Dependency);
        }

        /// <summary>
        /// Updates training process, checks for progress completed.
        /// Disables army entity components if needed.
        /// Then adds components to spawned entity according to task and marks process for destroy
        /// </summary>
        [BurstCompile]
        internal struct ProcessTrainersJob : IJobEntityBatch
        {
            //job data fields
            private BufferTypeHandle<UnitTrainingProcess> _unitTrainingProcessBufferHandleRW;
            /// <summary>
            /// Written back for each entity by CurrentInfo.WriteEntityDataBack.
            /// </summary>
            private ComponentTypeHandle<Progress> _progressHandleRW;
            /// <summary>
            /// Optional per chunk. CurrentInfo checks the chunk for it before any read.
            /// </summary>
            [ReadOnly] private ComponentTypeHandle<ProgressBarReference> _progressBarReferenceHandleRO;
            [ReadOnly] private ComponentTypeHandle<BuildingBase> _buildingBaseHandleRO;
            [ReadOnly] private ComponentTypeHandle<UnitTrainer> _unitTrainerHandleRO;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;
            [ReadOnly] private EntityTypeHandle _entityHandleRO;

            //job data fields end

            //captured data
            [ReadOnly] private ComponentDataFromEntity<ParentBuildingState> _parentBuildingStateDataRO;
            [ReadOnly] private ComponentDataFromEntity<UnitBase> _unitBaseDataRO;
            [ReadOnly] private ComponentDataFromEntity<Homeless> _homelessDataRO;
            [ReadOnly] private ComponentDataFromEntity<Citizen> _citizenDataRO;
            [ReadOnly] private ComponentDataFromEntity<Hungry> _hungryDataRO;
            [ReadOnly] private ComponentDataFromEntity<Cold> _coldDataRO;

            /// <summary>
            /// Written at _achievementsDataSingletonEntity, not at the iterated entity, so the
            /// parallel-for restriction is lifted.
            /// </summary>
            [NativeDisableParallelForRestriction]
            private ComponentDataFromEntity<AchievementsDataSingleton> _achievementsDataSingletonDataRW;

            /// <summary>
            /// Written at each building's progress bar entity, not at the building itself.
            /// </summary>
            [NativeDisableParallelForRestriction]
            private ComponentDataFromEntity<BarFillPercent> _barFillPercentDataRW;

            /// <summary>
            /// Used to swap the trained citizen for the new unit in its home's housemate list.
            /// </summary>
            [NativeDisableParallelForRestriction]
            private BufferFromEntity<Housemate> _housemateBufferRW;

            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
            /// <summary>
            /// Research training-time bonus per unit id. For a listed unit, delta time is divided
            /// by one minus the value.
            /// </summary>
            [ReadOnly] private NativeParallelHashMap<int, float> _trainingModify;
            [ReadOnly] private BuildingProcessVisualsUtility _buildingProcessVisualsUtility;
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
            [ReadOnly] private GlobalMap _globalMap;
            /// <summary>
            /// Computed at schedule time: achievements must be allowed, the mission id must be one
            /// of the two listed, the store integration must be ready, and the achievement must
            /// still be locked.
            /// </summary>
            [ReadOnly] private bool _doNoSiegeMachinesAchievement;
            /// <summary>
            /// Computed at schedule time: achievements must be allowed, the store integration must
            /// be ready, and the achievement must still be locked.
            /// </summary>
            [ReadOnly] private bool _doTrainedUnitTypesAchievement;
            /// <summary>
            /// Entity.Null when no achievements singleton exists.
            /// </summary>
            [ReadOnly] private Entity _achievementsDataSingletonEntity; 

            /*Do not use readonly otherwise we can have unpredictable consequences*/
            private EntityCommandBuffer _changeBuffer;
            private EntityCommandBuffer _destroyBuffer;
            private Navigation _navigationUtility;
            /*Do not use readonly otherwise we can have unpredictable consequences*/

            [ReadOnly] private float2 _hungryRange;
            /// <summary>
            /// Session time used for new Homeless and Hungry end times.
            /// </summary>
            [ReadOnly] private float _elapsedTime;
            /// <summary>
            /// Frame delta by which the head queue entry of each building is advanced.
            /// </summary>
            [ReadOnly] private float _deltaTime;
            [ReadOnly] private ThreadRandom _random;

            /// <summary>
            /// Builds the job from the system's lookups plus the per-frame values passed in from
            /// OnUpdateSimulation. It schedules single-threaded over the given query after
            /// dependency.
            /// </summary>
            public static JobHandle Schedule(SystemBase system, EntityQuery query, JobHandle dependency,
                EntityCommandBuffer changeBuffer,
                EntityCommandBuffer destroyBuffer, NativeParallelHashMap<int, Entity> prefabsMap,
                NativeParallelHashMap<int, float> trainingModify, GlobalMap globalMap,
                BuildingProcessVisualsUtility buildingProcessVisualsUtility,
                ComponentDataFromEntity<BarFillPercent> barFillPercentDataRW,
                BufferFromEntity<Housemate> housemateBufferRW, GameStateArchetypesStorage gameStateArchetypesStorage,
                float elapsedTime, float2 hungryRange, Navigation navigationUtility,
                ThreadRandom random)
            {
                var currentSettings = system.GetSingleton<CurrentSettingsSingleton>();
                return new ProcessTrainersJob
                {
                    //job data
                    _unitTrainingProcessBufferHandleRW =
                        system.GetBufferTypeHandle<UnitTrainingProcess>(),
                    _progressHandleRW = system.GetComponentTypeHandle<Progress>(),
                    _progressBarReferenceHandleRO = system.GetComponentTypeHandle<ProgressBarReference>(true),
                    _buildingBaseHandleRO = system.GetComponentTypeHandle<BuildingBase>(true),
                    _unitTrainerHandleRO = system.GetComponentTypeHandle<UnitTrainer>(true),
                    _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                    _entityHandleRO = system.GetEntityTypeHandle(),

                    //captured data
                    _parentBuildingStateDataRO = system.GetComponentDataFromEntity<ParentBuildingState>(true),
                    _unitBaseDataRO = system.GetComponentDataFromEntity<UnitBase>(true),
                    _homelessDataRO = system.GetComponentDataFromEntity<Homeless>(true),
                    _citizenDataRO = system.GetComponentDataFromEntity<Citizen>(true),
                    _hungryDataRO = system.GetComponentDataFromEntity<Hungry>(true),
                    _coldDataRO = system.GetComponentDataFromEntity<Cold>(true),
                    _barFillPercentDataRW = barFillPercentDataRW,
                    _housemateBufferRW = housemateBufferRW,
                    _prefabsMap = prefabsMap,
                    _trainingModify = trainingModify,
                    _buildingProcessVisualsUtility = buildingProcessVisualsUtility,
                    _gameStateArchetypesStorage = gameStateArchetypesStorage,
                    _globalMap = globalMap,
                    _doNoSiegeMachinesAchievement = currentSettings.missionConfiguration.AchievementsAllowed && 
                                                    currentSettings.missionConfiguration.missionId is 57808652 or 1740925034 &&
                                                    StoreAPI.IntegrationEnabledAndReady &&
                                                    !StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_NO_SIEGE_MACHINES"),
                    _doTrainedUnitTypesAchievement = currentSettings.missionConfiguration.AchievementsAllowed && 
                                                     StoreAPI.IntegrationEnabledAndReady &&
                                                     !StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_ALL_UNITS_TRAINED"),
                    _achievementsDataSingletonDataRW = system.GetComponentDataFromEntity<AchievementsDataSingleton>(false),
                    _achievementsDataSingletonEntity = system.HasSingleton<AchievementsDataSingleton>() ? 
                        system.GetSingletonEntity<AchievementsDataSingleton>() : Entity.Null,
                    
                    //not ReadOnly data
                    _changeBuffer = changeBuffer,
                    _destroyBuffer = destroyBuffer,
                    _navigationUtility = navigationUtility,

                    _hungryRange = hungryRange,
                    _elapsedTime = elapsedTime,
                    _deltaTime = system.Time.DeltaTime,
                    _random = random,
                }.Schedule(query, dependency);
            }
            
            /// <summary>
            /// One CurrentInfo per batch caches the chunk arrays and the pathfinding scratch sets.
            /// For each entity the data is loaded, the trainer is processed, and Progress is
            /// written back, in that order.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var currentInfo = new CurrentInfo(batchInChunk, ref this);

                /*Unsafe API to not lose performance! Only read available for random!*/
                ref var random = ref _random.GetRandomRef();
                for (int i = 0; i < batchInChunk.Count; i++)
                {
                    currentInfo.InitPerEntityData(i);
                    ProcessTrainer(ref currentInfo, ref random);
                    currentInfo.WriteEntityDataBack();
                }
            }

            /// <summary>
            /// Per-batch cache of chunk arrays and per-entity values. Only Progress is a value copy
            /// that needs a write-back; the queue buffer refers to chunk memory, so edits to it
            /// take effect in place.
            /// </summary>
            private struct CurrentInfo
            {
                public CommandBufferCommands ChangeBufferCommands;
                public DynamicBuffer<UnitTrainingProcess> UnitTrainingProcess;
                public Progress Progress;

                /// <summary>
                /// Temp scratch sets for region pathfinding. They are allocated once per batch with
                /// capacity 10 and cleared before each search.
                /// </summary>
                public NativeHeap<AStarTopLevelNode> OpenSet { get; private set; }
                public NativeParallelHashMap<int, AStarTopLevelNode> ClosedSet { get; private set; }

                public ProgressBarReference ProgressBarReference { get; private set; }
                public BuildingBase BuildingBase => _buildingBase;
                public Translation Translation => _translation;
                public UnitTrainer UnitTrainer => _unitTrainer;
                public Entity Entity => _entity;

                public bool HasProgressBarReference => _hasProgressBarReference;

                private BuildingBase _buildingBase;
                private Translation _translation;
                private UnitTrainer _unitTrainer;
                private Entity _entity;
                private int _entityIndex;
                private BufferAccessor<UnitTrainingProcess> _unitTrainingProcessBufferAccessorRW;
                private NativeArray<ProgressBarReference> _progressBarReferenceArray;
                private NativeArray<BuildingBase> _buildingBaseArray;
                private NativeArray<Translation> _translationArray;
                private NativeArray<UnitTrainer> _unitTrainerArray;
                private NativeArray<Progress> _progressArrayRW;
                private NativeArray<Entity> _entityArray;

                private bool _hasProgressBarReference;

                /// <summary>
                /// A struct constructor must assign every field before it returns, hence the
                /// defaults here. InitPerEntityData later fills in the per-entity values.
                /// </summary>
                public CurrentInfo(ArchetypeChunk batchInChunk, ref ProcessTrainersJob jobData)
                {
                    ChangeBufferCommands = new CommandBufferCommands(jobData._changeBuffer);
                    OpenSet = new NativeHeap<AStarTopLevelNode>(10, Allocator.Temp);
                    ClosedSet = new NativeParallelHashMap<int, AStarTopLevelNode>(10, Allocator.Temp);
                    Progress = default;

                    //new api
                    UnitTrainingProcess = default;
                    ProgressBarReference = default;
                    _buildingBase = default;
                    _translation = default;
                    _unitTrainer = default;
                    _entity = default;

                    _entityIndex = 0;

                    // The chunk may lack ProgressBarReference, so this flag guards every read of
                    // its array.
                    _hasProgressBarReference =
                        batchInChunk.Has<ProgressBarReference>(jobData._progressBarReferenceHandleRO);
                    _unitTrainingProcessBufferAccessorRW =
                        batchInChunk.GetBufferAccessor<UnitTrainingProcess>(jobData
                            ._unitTrainingProcessBufferHandleRW);
                    _progressBarReferenceArray =
                        batchInChunk.GetNativeArray<ProgressBarReference>(jobData._progressBarReferenceHandleRO);
                    _buildingBaseArray =
                        batchInChunk.GetNativeArray<BuildingBase>(jobData._buildingBaseHandleRO);
                    _translationArray =
                        batchInChunk.GetNativeArray<Translation>(jobData._translationHandleRO);
                    _unitTrainerArray =
                        batchInChunk.GetNativeArray<UnitTrainer>(jobData._unitTrainerHandleRO);
                    _progressArrayRW =
                        batchInChunk.GetNativeArray<Progress>(jobData._progressHandleRW); 
                    _entityArray = 
                        batchInChunk.GetNativeArray(jobData._entityHandleRO);
                }

                /// <summary>
                /// Must run before ProcessTrainer for the same index. It loads the queue buffer,
                /// Progress and the read-only building data of that entity.
                /// </summary>
                public void InitPerEntityData(int index)
                {
                    _entityIndex = index;
                    
                    UnitTrainingProcess = _unitTrainingProcessBufferAccessorRW[_entityIndex];
                    Progress = _progressArrayRW[_entityIndex];
                    ProgressBarReference = _hasProgressBarReference
                        ? _progressBarReferenceArray[_entityIndex]
                        : default;
                    _buildingBase = _buildingBaseArray[_entityIndex];
                    _translation = _translationArray[_entityIndex];
                    _unitTrainer = _unitTrainerArray[_entityIndex];
                    _entity = _entityArray[_entityIndex];
                }

                /// <summary>
                /// Stores the Progress that ProcessTrainer changed. Without this call the new
                /// progress value would be lost.
                /// </summary>
                public void WriteEntityDataBack()
                {
                    _progressArrayRW[_entityIndex] = Progress;
                }
            }

            /// <summary>
            /// Only the head entry of the buffer advances, so a building trains its queue one unit
            /// at a time, in order. An empty queue does nothing here and is left for the clear job.
            /// </summary>
            private void ProcessTrainer(ref CurrentInfo currentInfo, ref Unity.Mathematics.Random rnd)
            {
                if (currentInfo.UnitTrainingProcess.Length == 0)
                {
                    return;
                }

                var trainingProcess = currentInfo.UnitTrainingProcess[0];
                if (_trainingModify.ContainsKey(trainingProcess.UnitId))
                {
                    // Research bonuses divide delta time by one minus the bonus, with the divisor
                    // kept at 0.001 or more. Example: a bonus of 0.25 and a delta of 0.1 subtract
                    // 0.1 / 0.75 ≈ 0.133 seconds. A bonus of 1 or more subtracts delta × 1000.
                    trainingProcess.TimeToTrainingEnd -= _deltaTime / math.max(0.001f, 1 - _trainingModify[trainingProcess.UnitId]);
                }
                else
                {
                    trainingProcess.TimeToTrainingEnd -= _deltaTime;
                }

                // The entry is a struct copy, so it is written back into the buffer right away.
                currentInfo.UnitTrainingProcess[0] = trainingProcess;
                // Progress is 0 when HandleTrainCommandJob has just added it, so the building's
                // process visuals are turned on for a new training.
                if (currentInfo.Progress.Value == 0)
                {
                    _buildingProcessVisualsUtility.Enable(currentInfo.Entity, _changeBuffer, false);
                }

                // Fraction done. Example: FullTime 20 with 5 seconds left gives (20 - 5) / 20 =
                // 0.75.
                currentInfo.Progress.Value = trainingProcess.FullTime - trainingProcess.TimeToTrainingEnd;
                currentInfo.Progress.Value /= trainingProcess.FullTime;

                if (currentInfo.HasProgressBarReference)
                {
                    var progressBarRef = currentInfo.ProgressBarReference;
                    var barData = _barFillPercentDataRW[progressBarRef.Bar];
                    barData.Value = currentInfo.Progress.Value;
                    _barFillPercentDataRW[progressBarRef.Bar] = barData;
                }

                _gameStateArchetypesStorage.UpdateGameState(_changeBuffer,
                    GameStateUpdateTaskType.Progress);

                // While time remains the method stops here. The spawn below runs on the frame the
                // time reaches zero or less.
                if (trainingProcess.TimeToTrainingEnd > 0)
                {
                    return;
                }

                _gameStateArchetypesStorage.UpdateGameState(_changeBuffer,
                    GameStateUpdateTaskType.Buildings);

                // Flags the achievement data when one of the four listed unit ids finishes
                // training.
                if (_doNoSiegeMachinesAchievement)
                {
                    switch (trainingProcess.UnitId)
                    {
                        case 192:
                        case 193:
                        case 219:
                        case 668:
                            var singletonData1 = _achievementsDataSingletonDataRW[_achievementsDataSingletonEntity];
                            singletonData1.siegeMachineWasTrained = true;
                            _achievementsDataSingletonDataRW[_achievementsDataSingletonEntity] = singletonData1;
                            break;
                    }
                }
                
                // Adds a listed unit id to the achievement list once, using AddNoResize, so the
                // list must already have room. Whenever the list holds 15 ids at this point, a
                // trigger entity is created.
                if (_doTrainedUnitTypesAchievement)
                {
                    switch (trainingProcess.UnitId)
                    {
                        case 68:
                        case 667:
                        case 668:
                        case 669:
                        case 252:
                        case 200:
                        case 202:
                        case 225:
                        case 670:
                        case 671:
                        case 199:
                        case 66:
                        case 193:
                        case 192:
                        case 219:
                            var singletonData = _achievementsDataSingletonDataRW[_achievementsDataSingletonEntity];
                            var list = singletonData.trainedUnitTypesUnsafe;
                            var toAdd = true;
                            for (var i = 0; i < list.Length; i++)
                            {
                                if (list[i] == trainingProcess.UnitId)
                                {
                                    toAdd = false;
                                    break;
                                }
                            }
                
                            if (toAdd)
                            {
                                list.AddNoResize(trainingProcess.UnitId);
                            }
                
                            if (list.Length == 15)
                            {
                                var trigger = _changeBuffer.CreateEntity();
                                _changeBuffer.AddComponent<AllTrainedAchievementTrigger>(trigger);
                            }
                
                            singletonData.trainedUnitTypesUnsafe = list;
                            _achievementsDataSingletonDataRW[_achievementsDataSingletonEntity] = singletonData;
                            break;
                    }
                }
                
                // Spawns the unit from its prefab at the building's position plus a random offset
                // in [-2, 2), taken from the xz part of NextFloat3 and turned into a float3 by
                // ToF3.
                var prefab = _prefabsMap[trainingProcess.UnitId];
                var fightEntity = _changeBuffer.Instantiate(prefab);
                var position = currentInfo.Translation.Value + rnd.NextFloat3(-2f, 2f).xz.ToF3();

                bool manualMove = false;
                // A NaN x means no rally flag is set. The unit then defends at its spawn point.
                if (!math.isnan(currentInfo.UnitTrainer.FlagPoint.x))
                {
                    var flagPosition = currentInfo.UnitTrainer.FlagPoint;
                    var flagArea = _globalMap.GetAreaIdByPosition(flagPosition);
                    var buildingBounds = currentInfo.BuildingBase.currentMapWorldBounds;
                    // Gets four edge points of the building's bounds for the flag's area.
                    // edgePointsCross marks which of them count.
                    var edgePointsCross = _globalMap.GetBuildingEdgePoints(buildingBounds,
                        out float2x4 points,
                        out int4 linkedRegionsHashes, out var crossExits, flagArea);
                    if (math.any(edgePointsCross))
                    {
                        var flagRegion = _globalMap.GetRegionIdByPosition(flagPosition);
                        // The default spawn spot is the first marked edge point.
                        position = points.GetFirstByBoolMask(edgePointsCross).ToF3();
                        int distance = int.MaxValue;
                        
                        // If a straight grid line from the flag to the closest point on the
                        // building rectangle is free, the unit appears at that point. The
                        // rectangle has both corners shifted by -0.25.
                        var closestPointOnRect = UtilityMethods.ClosestPointOnRect((float2)buildingBounds.xy - 0.25f, (float2)buildingBounds.zw - 0.25f, flagPosition);
                        if (_globalMap.GridTraversalFree(flagPosition, closestPointOnRect, false, 0))
                        {
                            position = closestPointOnRect.ToF3();
                        }
                        else
                        {
                            // Otherwise each marked edge point whose linked region has a region
                            // path to the flag's region is taken. The loop does not stop early, so
                            // the last such point wins, and distance carries across the searches.
                            for (int i = 0; i < 4; i++)
                            {
                                currentInfo.OpenSet.Clear();
                                currentInfo.ClosedSet.Clear();
                                if (edgePointsCross[i] == false)
                                {
                                    continue;
                                }
                                
                                var linkedRegion = linkedRegionsHashes[i];
                                UtilityMethods.FindRegionsPath(ref distance, _globalMap.Regions,
                                    _globalMap.Links, currentInfo.ClosedSet, currentInfo.OpenSet,
                                    flagRegion, linkedRegion, out var regionPathExist);
                                if (regionPathExist)
                                {
                                    position = points[i].ToF3();
                                }
                            }
                        }

                        // The unit is sent to the flag with a forced move. It gets InDefend.Null
                        // and a fight state with both the defend and force-move flags.
                        _navigationUtility.ForceRequestDeferred(currentInfo.UnitTrainer.FlagPoint,
                            fightEntity,
                            _changeBuffer);
                        _changeBuffer.AddComponent(fightEntity, new InForceMove());
                        _changeBuffer.AddComponent(fightEntity, InDefend.Null);
                        _changeBuffer.AddComponent(fightEntity,
                            new UnitFightState(UnitFightStates.InDefend |
                                               UnitFightStates.InForceMove));
                        manualMove = true;
                    }
                }

                // Set after the flag logic, because position may have been moved to an edge point.
                _changeBuffer.SetComponent(fightEntity, new Translation { Value = position });
                
                if (!manualMove)
                {
                    _changeBuffer.AddComponent(fightEntity, new InDefend(position.xz, default));
                    _changeBuffer.AddComponent(fightEntity, new UnitFightState(UnitFightStates.InDefend));
                }

                // The unit keeps the trained citizen's Citizen data.
                _changeBuffer.AddComponent(fightEntity, _citizenDataRO[trainingProcess.CitizenEntity]);
                _changeBuffer.AddComponent(fightEntity,
                    new Unit2dVoiceAudioTask { type = Unit2dVoiceEventType.Done });
                // The unit takes the citizen's place in its home. The citizen entry is removed
                // from the housemate buffer at once, and the unit is appended through the command
                // buffer.
                if (_parentBuildingStateDataRO.HasComponent(trainingProcess.CitizenEntity))
                {
                    var parentBuildingState = _parentBuildingStateDataRO[trainingProcess.CitizenEntity];
                    if (!parentBuildingState.value.Equals(Entity.Null) &&
                        _housemateBufferRW.HasComponent(parentBuildingState.value))
                    {
                        _changeBuffer.AddComponent(fightEntity, parentBuildingState);
                        var parentBuildingBuffer = _housemateBufferRW[parentBuildingState.value];
                        for (var j = 0; j < parentBuildingBuffer.Length; j++)
                        {
                            var housemateData = parentBuildingBuffer[j];
                            if (housemateData.citizen.Equals(trainingProcess.CitizenEntity))
                            {
                                parentBuildingBuffer.RemoveAt(j);
                                _changeBuffer.AppendToBuffer(parentBuildingState.value,
                                    new Housemate {citizen = fightEntity});
                                break;
                            }
                        }
                    }
                }

                // A homeless citizen becomes a homeless unit with a new timer ending 10 seconds
                // from now.
                if (_homelessDataRO.HasComponent(trainingProcess.CitizenEntity))
                {
                    _changeBuffer.AddComponent(fightEntity,
                        new Homeless { timeLeft = _elapsedTime + 10 });
                }

                ProcessOtherIndicators(ref currentInfo, ref rnd, trainingProcess, fightEntity);
                
                // Ghosts stay as separate entities. The unit lists them in GhostCitizenReference,
                // and each ghost's GhostCitizen points to the unit; disband reads this list to
                // release them.
                if (trainingProcess.HasGhosts)
                {
                    var ghostBuffer =
                        _changeBuffer.AddBuffer<GhostCitizenReference>(fightEntity);
                    for (int i = 0; i < trainingProcess.GhostsLength; i++)
                    {
                        var ghost = trainingProcess.GetGhost(i);
                        ghostBuffer.Add(new GhostCitizenReference(ghost));
                        _changeBuffer.SetComponent(ghost, new GhostCitizen(fightEntity));
                    }
                }

                // The citizen entity is destroyed and the head entry removed, so the next queued
                // entry starts on a later pass.
                _destroyBuffer.DestroyEntity(trainingProcess.CitizenEntity);
                currentInfo.UnitTrainingProcess.RemoveAt(0);
            }

            /// <summary>
            /// Moves hunger and cold from the trained people to the new unit. The unit becomes
            /// hungry if the citizen or any ghost is hungry. It takes the Cold data of the citizen,
            /// or failing that of the first cold ghost.
            /// </summary>
            private void ProcessOtherIndicators(ref CurrentInfo data, ref Unity.Mathematics.Random rnd,
                UnitTrainingProcess trainingProcess, Entity unitEntity)
            {
                bool hasHungryComponent = _hungryDataRO.HasComponent(trainingProcess.CitizenEntity);
                bool hasColdComponent = _coldDataRO.HasComponent(trainingProcess.CitizenEntity);

                if (hasHungryComponent)
                {
                    IndicatorsUtility.RemoveUiIndicator(data.ChangeBufferCommands, UIIndicatorType.Hungry,
                        trainingProcess.CitizenEntity);
                }

                if (hasColdComponent)
                {
                    IndicatorsUtility.RemoveUiIndicator(data.ChangeBufferCommands, UIIndicatorType.Cold,
                        trainingProcess.CitizenEntity);
                    _changeBuffer.AddComponent(unitEntity, _coldDataRO[trainingProcess.CitizenEntity]);
                    IndicatorsUtility.AddUiIndicator(data.ChangeBufferCommands, UIIndicatorType.Cold, unitEntity, 0);
                }

                if (trainingProcess.HasGhosts)
                {
                    for (int i = 0; i < trainingProcess.GhostsLength; i++)
                    {
                        var ghost = trainingProcess.GetGhost(i);
                        if (_hungryDataRO.HasComponent(ghost))
                        {
                            // While the citizen is not hungry, only the first hungry ghost found
                            // has its Hungry removed; later ghosts keep theirs.
                            if (!hasHungryComponent)
                            {
                                _changeBuffer.RemoveComponent<Hungry>(ghost);
                            }

                            hasHungryComponent = true;
                            IndicatorsUtility.RemoveUiIndicator(data.ChangeBufferCommands, UIIndicatorType.Hungry, ghost);
                        }

                        if (_coldDataRO.HasComponent(ghost))
                        {
                            if (!hasColdComponent)
                            {
                                _changeBuffer.RemoveComponent<Cold>(ghost);
                                _changeBuffer.AddComponent(unitEntity, _coldDataRO[ghost]);
                                IndicatorsUtility.AddUiIndicator(data.ChangeBufferCommands, UIIndicatorType.Cold, unitEntity, 0);
                            }

                            hasColdComponent = true;
                            IndicatorsUtility.RemoveUiIndicator(data.ChangeBufferCommands, UIIndicatorType.Cold, ghost);
                        }
                    }
                }

                if (hasHungryComponent)
                {
                    // The new hunger end is elapsed time plus a random value in the mission hunger
                    // range, widened by the unit type's hungryAddition. Example: range (60, 120)
                    // and addition (10, 20) give an end 70 to 140 seconds from now.
                    var unitHungryAddition = _unitBaseDataRO[_prefabsMap[trainingProcess.UnitId]];
                    _changeBuffer.AddComponent(unitEntity,
                        new Hungry
                        {
                            hungryEndTime = _elapsedTime + rnd.NextFloat(
                                _hungryRange.x + unitHungryAddition.value.Value.hungryAddition.x,
                                _hungryRange.y + unitHungryAddition.value.Value.hungryAddition.y)
                        });
                    IndicatorsUtility.AddUiIndicator(data.ChangeBufferCommands, UIIndicatorType.Hungry, unitEntity, 0);
                }
            }
        }

        /// <summary>
        /// Pays the unit's price, then queues one training entry in each selected building that can
        /// train the unit. Citizens come from the healthy pool before the sick one.
        /// </summary>
        [BurstCompile]
        private struct HandleTrainCommandJob : IJob
        {
            [ReadOnly] private ComponentDataFromEntity<Cold> _coldDataRO;
            [ReadOnly] private ComponentDataFromEntity<Hungry> _hungryDataRO;
            [ReadOnly] private ComponentDataFromEntity<Disease> _diseaseDataRO;
            [ReadOnly] private ComponentDataFromEntity<Homeless> _homelessDataRO;
            [ReadOnly] private ComponentDataFromEntity<PriceBase> _priceBaseDataRO;
            [ReadOnly] private BufferFromEntity<UnitTrainingProcess> _unitTrainingProcessBufferRO;
            /// <summary>
            /// Every selected building for each unit id, walked with TryGetFirstValue and
            /// TryGetNextValue.
            /// </summary>
            [ReadOnly] private NativeParallelMultiHashMap<int, Entity> _entitiesForTrainByUnitID;
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
            private NativeReference<ResourcesChangeTracker> _resourceContainer;
            /// <summary>
            /// Buildings given a queue buffer through the command buffer this frame.
            /// </summary>
            private NativeParallelHashSet<Entity> _hasBuffers;
            private GameStateArchetypesStorage _gameStateArchetypesStorage;
            private EntityCommandBuffer _changeBuffer;
            private NativeList<Entity> _healthyCitizensList;
            private NativeList<Entity> _citizensWithDiseaseList;

            private TrainItemState _trainItem;
            /// <summary>
            /// The shop state's buy price, spent once per command before any building is visited.
            /// </summary>
            private PriceBaseData _totalPrice;
            private float _elapsedTime;
            private int _unitId;
            /// <summary>
            /// Sandbox cheat: new entries start with zero time left, so they complete the first
            /// time ProcessTrainersJob reaches them.
            /// </summary>
            private bool _immediateTrain;

            public static JobHandle Schedule(SystemBase system, JobHandle dependency, int unitId,
                float elapsedTime,
                GameStateArchetypesStorage gameStateArchetypesStorage,
                EntityCommandBuffer changeBuffer, NativeReference<ResourcesChangeTracker> resourceContainer,
                NativeParallelHashMap<int, TrainItemState> shopState,
                NativeParallelMultiHashMap<int, Entity> entitiesForTrainByUnitID,
                NativeList<Entity> healthyCitizensList, NativeList<Entity> citizensWithDiseaseList,
                NativeParallelHashSet<Entity> hasBuffers)
            {
                // The caller only passes unit ids taken from this map's keys, so the lookup finds
                // its entry.
                var state = shopState[unitId];
                var totalPrice = state.buyPrice;
                var prefabsMap = GameState.PrefabsMap;
                var currentSettings = system.GetSingleton<CurrentSettingsSingleton>();
                return new HandleTrainCommandJob
                {
                    _coldDataRO = system.GetComponentDataFromEntity<Cold>(true),
                    _hungryDataRO = system.GetComponentDataFromEntity<Hungry>(true),
                    _diseaseDataRO = system.GetComponentDataFromEntity<Disease>(true),
                    _homelessDataRO = system.GetComponentDataFromEntity<Homeless>(true),
                    _priceBaseDataRO = system.GetComponentDataFromEntity<PriceBase>(true),
                    _unitTrainingProcessBufferRO = system.GetBufferFromEntity<UnitTrainingProcess>(true),
                    _healthyCitizensList = healthyCitizensList,
                    _citizensWithDiseaseList = citizensWithDiseaseList,

                    _entitiesForTrainByUnitID = entitiesForTrainByUnitID,
                    _hasBuffers = hasBuffers,
                    _trainItem = state,
                    _prefabsMap = prefabsMap,
                    _totalPrice = totalPrice,
                    _gameStateArchetypesStorage = gameStateArchetypesStorage,
                    _changeBuffer = changeBuffer,
                    _resourceContainer = resourceContainer,
                    _elapsedTime = elapsedTime,
                    _unitId = unitId,
                    _immediateTrain = currentSettings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox && currentSettings.sandboxOverride is { cheats: { immediateTrain: true } }
                }.Schedule(dependency);
            }

            
            public void Execute()
            {
                // Tells the tracker how many unemployed citizens exist, then tries to pay. If
                // SpentCurrent returns false, nothing is queued and the changed copy is not
                // stored.
                var resource = _resourceContainer.Value;
                resource.SetUnemployed(_healthyCitizensList.Length + _citizensWithDiseaseList.Length);
                if (!resource.SpentCurrent(_totalPrice))
                    return;
                _resourceContainer.Value = resource;
                
                var exist = _entitiesForTrainByUnitID.TryGetFirstValue(_unitId, out var archer,
                    out var iterator);
                int additionalArchersCount = 0;
                // Extra people per unit are peoplePrice minus 1, at least 0. For example, a unit
                // costing 3 people takes one citizen plus 2 ghosts.
                if (_priceBaseDataRO.HasComponent(_prefabsMap[_unitId]))
                {
                    additionalArchersCount =
                        math.max(_priceBaseDataRO[_prefabsMap[_unitId]].Value(false).peoplePrice - 1, 0);
                }

                var changeBuffer = new CommandBufferCommands(_changeBuffer); 
                while (exist)
                {
                    // A building without a queue buffer gets one. _hasBuffers stops a second
                    // AddBuffer for the same building within this frame.
                    if (!_hasBuffers.Contains(archer) && !_unitTrainingProcessBufferRO.HasComponent(archer))
                    {
                        _changeBuffer.AddBuffer<UnitTrainingProcess>(archer);
                        _hasBuffers.Add(archer);
                    }

                    var citizenEntity = Entity.Null;
                    // Stops at the first building for which no pool holds a citizen together with
                    // room for the extra people.
                    if (ProcessCitizen(ref citizenEntity, additionalArchersCount, changeBuffer))
                    {
                        break;
                    }

                    _changeBuffer.AddComponent<InTraining>(citizenEntity);

                    var trainingData = new UnitTrainingProcess
                    {
                        CitizenEntity = citizenEntity, TimeToTrainingEnd = _immediateTrain ? 0f : _trainItem.timeToTrain, FullTime = _trainItem.timeToTrain, UnitId = _unitId,
                    };

                    // Example with 2 extra people, 2 healthy and 5 sick citizens: 2 > 2 fails, so
                    // the main citizen is sick. Both ghosts then come from the healthy pool,
                    // because ghost draws pass 0.
                    for (int i = 0; i < additionalArchersCount; i++)
                    {
                        citizenEntity = Entity.Null;
                        if (!ProcessCitizen(ref citizenEntity, 0, changeBuffer))
                        {
                            _changeBuffer.AddComponent(citizenEntity, new GhostCitizen());
                            trainingData.AddGhost(citizenEntity);
                        }
                    }

                    // Appends the entry and adds a Progress of 0. ProcessTrainersJob's query needs
                    // that Progress component.
                    _changeBuffer.AppendToBuffer(archer, trainingData);
                    _changeBuffer.AddComponent(archer, new Progress());
                    exist = _entitiesForTrainByUnitID.TryGetNextValue(out archer, ref iterator);
                }

                // Requests buildings and population game-state updates through the command buffer.
                _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Buildings);
                _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Population);
            }

            /// <summary>
            /// Takes the front citizen from the healthy list if it holds more than
            /// additionalPeopleCount people, otherwise from the sick list on the same test. Returns
            /// true when neither qualifies. The taken citizen loses its status indicators and is
            /// parked at y -999.
            /// </summary>
            private bool ProcessCitizen(ref Entity citizenForTraining, int additionalPeopleCount,
                CommandBufferCommands changeBufferCommands)
            {
                if (_healthyCitizensList.Length > additionalPeopleCount)
                {
                    citizenForTraining = _healthyCitizensList[0];
                    _healthyCitizensList.RemoveAt(0);
                }
                else
                {
                    if (_citizensWithDiseaseList.Length > additionalPeopleCount)
                    {
                        citizenForTraining = _citizensWithDiseaseList[0];
                        _citizensWithDiseaseList.RemoveAt(0);
                    }
                    else
                    {
                        return true;
                    }
                }

                if (_hungryDataRO.HasComponent(citizenForTraining))
                {
                    IndicatorsUtility.RemoveUiIndicator(changeBufferCommands, UIIndicatorType.Hungry, citizenForTraining);
                    // Hunger is stored as time left: an end time of 130 at time 100 becomes 30.
                    // ProcessCancelTrainCitizen adds the time back on cancel.
                    _changeBuffer.SetComponent(citizenForTraining,
                        new Hungry { hungryEndTime = _hungryDataRO[citizenForTraining].hungryEndTime - _elapsedTime });
                }

                if (_coldDataRO.HasComponent(citizenForTraining))
                {
                    IndicatorsUtility.RemoveUiIndicator(changeBufferCommands, UIIndicatorType.Cold, citizenForTraining);
                }

                if (_diseaseDataRO.HasComponent(citizenForTraining))
                {
                    IndicatorsUtility.RemoveIndicator(changeBufferCommands, IndicatorType.Disease, citizenForTraining);
                    IndicatorsUtility.RemoveUiIndicator(changeBufferCommands, UIIndicatorType.Disease, citizenForTraining, _diseaseDataRO[citizenForTraining].Index);
                }

                if (_homelessDataRO.HasComponent(citizenForTraining))
                {
                    IndicatorsUtility.RemoveIndicator(changeBufferCommands, IndicatorType.Homeless, citizenForTraining);
                    IndicatorsUtility.RemoveUiIndicator(changeBufferCommands, UIIndicatorType.Homeless,
                        citizenForTraining);
                }

                _changeBuffer.SetComponent(citizenForTraining, new Translation { Value = new float3(0, -999, 0) });

                return false;
            }
        }

        /// <summary>
        /// Removes the training state from military buildings whose training queue is empty
        /// </summary>
        [BurstCompile]
        [NoAlias]
        internal struct Clear_train_processes_job_Job : IJobEntityBatchWithIndex
        {
            public EntityCommandBuffer.ParallelWriter changeBufferParallel;
            [ReadOnly] public BuildingProcessVisualsUtility buildingProcessVisualsUtility;
            public GameStateArchetypesStorage gameStateArchetypesStorage;

            [ReadOnly]
            public EntityTypeHandle __eTypeHandle;
            public BufferTypeHandle<UnitTrainingProcess> __trainingProcessBufferTypeHandle;
            [ReadOnly]
            public ComponentDataFromEntity<Progress> __Components_RawComponents_Progress_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, int entityInQueryIndex,
                DynamicBuffer<UnitTrainingProcess> trainingProcessBuffer)
            {
                // Buildings that still have queued entries are left alone.
                if (trainingProcessBuffer.Length != 0)
                {
                    return;
                }
                
                // Removing the buffer drops the building from _processTrainersJob and from this
                // query until new training starts.
                changeBufferParallel.RemoveComponent<UnitTrainingProcess>(entityInQueryIndex, e);
                buildingProcessVisualsUtility.Disable(e, changeBufferParallel, entityInQueryIndex, false);
                if (__Components_RawComponents_Progress_FromEntity.HasComponent(e))
                {
                    changeBufferParallel.RemoveComponent<Progress>(entityInQueryIndex, e);
                }

                gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, changeBufferParallel,
                    GameStateUpdateTaskType.Buildings);
                gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, changeBufferParallel,
                    GameStateUpdateTaskType.Progress);
            }

            /// <summary>
            /// The query index is the batch's first index plus the position in the chunk, giving
            /// each entity a distinct sort key for the parallel writer.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var entityArray = chunk.GetNativeArray(__eTypeHandle);
                var trainingProcessBufferAccessor = chunk.GetBufferAccessor(__trainingProcessBufferTypeHandle);
                for (int i = 0, chunkEntityCount = chunk.Count; i != chunkEntityCount; i++)
                {
                    var indexInQuery = indexOfFirstEntityInQuery + i;
                    OriginalLambdaBody(entityArray[i], indexInQuery, trainingProcessBuffer: trainingProcessBufferAccessor[i]);
                }
            }
        }

        /// <summary>
        /// Workplaces which buildings were destroyed removes all training processes
        /// </summary>
        [BurstCompile]
        [NoAlias]
        internal struct AryTrainer_Handle_Trainer_Destroy_Job : IJobEntityBatchWithIndex
{
            public GameStateArchetypesStorage gameStateArchetypesStorage;
            public EntityCommandBuffer changeBuffer;
            public BufferFromEntity<Housemate> housematesBuffer;
            public float elapsedTime;
            public NativeReference<ResourcesChangeTracker> resourceContainer;
            public ThreadRandom random;
            public bool freeConstructionAndTrain;

            [ReadOnly] public ComponentDataFromEntity<Translation> translationsData;
            [ReadOnly] public ComponentDataFromEntity<Homeless> homelessData;
            [ReadOnly] public ComponentDataFromEntity<Disease> diseaseData;
            [ReadOnly] public ComponentDataFromEntity<PriceBase> pricesData;
            [ReadOnly] public ComponentDataFromEntity<Hungry> hungryData;
            [ReadOnly] public ComponentDataFromEntity<Cold> coldData;
            [ReadOnly] public ComponentDataFromEntity<ParentBuildingState> parentBuildingStateData;
            [ReadOnly] public NativeParallelHashMap<int, Entity> prefabMap;
            
            [ReadOnly]
            public EntityTypeHandle __buildingEntityTypeHandle;
            public BufferTypeHandle<UnitTrainingProcess> __trainingBufferTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<BuildingDestroyRequest> __destroyRequestTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<Translation> __translationTypeHandle;
            [ReadOnly]
            public ComponentDataFromEntity<InTraining> __Components_RawComponents_InTraining_FromEntity;
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity buildingEntity, int entityInQueryIndex,
                DynamicBuffer<UnitTrainingProcess> trainingBuffer,
                [NoAlias] in BuildingDestroyRequest destroyRequest, [NoAlias] in Translation translation)
            {
                var changeBufferCommands = new CommandBufferCommands(changeBuffer);
                // Destruction by damage kills every citizen and ghost in the queue, scattered
                // within 5 units of the building on x and z. Any other destruction cancels each
                // entry with a refund through CancelTrain.
                if (destroyRequest.FromDamage)
                {
                    ref var rnd = ref random.GetRandomRef();
                    for (int i = 0; i < trainingBuffer.Length; i++)
                    {
                        var entity = trainingBuffer[i].CitizenEntity;
                        changeBuffer.AddComponent(entity, new Dead(elapsedTime, false));
                        changeBuffer.SetComponent(entity,
                            new Translation { Value = (translation.Value.xz + rnd.NextFloat2(-5f, 5f)).ToF3() });

                        for (int j = 0; j < trainingBuffer[i].GhostsLength; j++)
                        {
                            var ghost = trainingBuffer[i].GetGhost(j);
                            changeBuffer.SetComponent(ghost,
                                new Translation { Value = (translation.Value.xz + rnd.NextFloat2(-5f, 5f)).ToF3() });
                            changeBuffer.RemoveComponent<GhostCitizen>(ghost);
                            changeBuffer.AddComponent(ghost, new Dead(elapsedTime, false));
                        }

                        trainingBuffer[i].Dispose();
                        //needed due primary entity released earlier and section above can result in undone
                        //cleaned up training process
                        if (__Components_RawComponents_InTraining_FromEntity.HasComponent(entity))
                        {
                            changeBuffer.RemoveComponent<InTraining>(entity);
                        }

                        // A killed citizen is removed from its home's housemate buffer at once.
                        if (parentBuildingStateData.HasComponent(entity))
                        {
                            var parentBuildingState = parentBuildingStateData[entity];
                            if (housematesBuffer.HasComponent(parentBuildingState.value))
                            {
                                var parentBuildingBuffer = housematesBuffer[parentBuildingState.value];

                                for (var j = 0; j < parentBuildingBuffer.Length; j++)
                                {
                                    var housemateData = parentBuildingBuffer[j];
                                    if (housemateData.citizen.Equals(entity))
                                    {
                                        parentBuildingBuffer.RemoveAt(j);
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    gameStateArchetypesStorage.UpdateGameState(changeBuffer, GameStateUpdateTaskType.Buildings);
                    gameStateArchetypesStorage.UpdateGameState(changeBuffer, GameStateUpdateTaskType.Population);
                }
                else
                {
                for (int i = 0; i < trainingBuffer.Length; i++)
                {
                        ArmyTrainingSystem.CancelTrain(trainingBuffer[i], changeBuffer,
                            translationsData,
                            homelessData, diseaseData, pricesData, hungryData, coldData, parentBuildingStateData,
                            resourceContainer, prefabMap, changeBufferCommands,
                            elapsedTime,
                            freeConstructionAndTrain);
                        trainingBuffer[i].Dispose();
                    }
                }

                // The queue buffer is removed after every entry was handled, so the building
                // leaves all training queries.
                changeBuffer.RemoveComponent<UnitTrainingProcess>(buildingEntity);
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var buildingEntityArray = chunk.GetNativeArray(__buildingEntityTypeHandle);
                var trainingBufferAccessor = chunk.GetBufferAccessor(__trainingBufferTypeHandle);
                var destroyRequestArrayRO = chunk.GetNativeArray(__destroyRequestTypeHandle);
                var translationArrayRO = chunk.GetNativeArray(__translationTypeHandle);
                for (int i = 0, chunkEntityCount = chunk.Count; i != chunkEntityCount; i++)
                {
                    var indexInQuery = indexOfFirstEntityInQuery + i;
                    OriginalLambdaBody(buildingEntityArray[i], indexInQuery,
                        trainingBuffer: trainingBufferAccessor[i],
                        destroyRequest: destroyRequestArrayRO[i],
                        translation: translationArrayRO[i]);
                }
            }
        }

        /// <summary>
        /// Removes all training processes set for disband units before, and creates new not trained units 
        /// </summary>
        [BurstCompile]
        [NoAlias]
        internal struct ArmyTrainer_HandleUnitsDisband_job_Job : IJobEntityBatchWithIndex
{
            public GameStateArchetypesStorage gameStateArchetypesStorage;
            public EntityCommandBuffer changeBuffer;
            public EntityCommandBuffer destroyBuffer;
            public BufferFromEntity<GhostCitizenReference> ghostCitizenReferenceRO;
            public NativeParallelHashMap<int, Entity> prefabsMap;
            public float elapsedTime;
            public float2 hungryRange;
            public ThreadRandom random;
            public int manPrefab;
            public int womanPrefab;
            public float2 homelessRange;
            public ResearchAffectUtility<ResearchHealthAffectData, HealthBase, HealthBaseData> healthAffectUtility;
            public BufferFromEntity<Housemate> housemateBufferRW;

            [ReadOnly]
            public EntityTypeHandle __unitEntityTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<Translation> __translationTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<Rotation> __rotationTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<LocalToWorld> __localToWorldTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<Health> __healthTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<Citizen> __citizenTypeHandle;
            [ReadOnly]
            public ComponentDataFromEntity<UnitBase> __Components_UnitBase_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<Homeless> __Components_RawComponents_Homeless_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<Hungry> __Components_RawComponents_Hungry_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<Cold> __Components_Cold_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<HealthBase> __Components_HealthBase_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<ParentBuildingState> __Components_SystemStateComponents_ParentBuildingState_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<SquadMarker> __Components_RawComponents_SquadMarker_FromEntity;
            
            /// <summary>
            /// Turns one selected unit back into a plain citizen. The unit's ghosts are released at
            /// its transform, and a new citizen is spawned there with the same health fraction,
            /// home and statuses. The unit is then destroyed.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity unitEntity, int entityInQueryIndex,
                [NoAlias] in Translation translation, [NoAlias] in Rotation rotation,
                [NoAlias] in LocalToWorld localToWorld, [NoAlias] in Health health,
                [NoAlias] in Citizen citizen)
            {
                // Units lacking UnitBase, or whose UnitBase disables disband, are left untouched.
                if (!__Components_UnitBase_FromEntity.HasComponent(unitEntity))
                {
                    return;
                }

                var unitBase = __Components_UnitBase_FromEntity[unitEntity];
                if (unitBase.value.Value.disbandDisabled)
                {
                    return;
                }

                ref var rnd = ref random.GetRandomRef();
                var citizenData = citizen;
                // The new citizen's sex is chosen at random, which selects the man or woman
                // prefab.
                citizenData.isMan = rnd.NextBool();

                var prefab = prefabsMap[citizenData.isMan ? manPrefab : womanPrefab];

                var changeBufferCommands = new CommandBufferCommands(changeBuffer);
                
                if (ghostCitizenReferenceRO.HasComponent(unitEntity))
                {
                    var ghosts = ghostCitizenReferenceRO[unitEntity];
                    for (int i = 0; i < ghosts.Length; i++)
                    {
                        var ghost = ghosts[i].ghost;
                        // Ghosts reappear at the unit's place and stop being ghosts. Where they
                        // had Homeless or Hungry, those get new timers drawn from the mission
                        // ranges.
                        changeBuffer.SetComponent(ghost, translation);
                        changeBuffer.SetComponent(ghost, rotation);
                        changeBuffer.SetComponent(ghost, localToWorld);
                        changeBuffer.RemoveComponent<GhostCitizen>(ghost);

                        if (__Components_RawComponents_Homeless_FromEntity.HasComponent(ghost))
                        {
                            changeBuffer.AddComponent(ghost,
                                new Homeless { timeLeft = elapsedTime + rnd.NextFloat(homelessRange.x, homelessRange.y) });
                            IndicatorsUtility.AddIndicator(changeBufferCommands, IndicatorType.Homeless, ghost);
                            IndicatorsUtility.AddUiIndicator(changeBufferCommands, UIIndicatorType.Homeless, ghost);
                        }

                        if (__Components_RawComponents_Hungry_FromEntity.HasComponent(ghost))
                        {
                            IndicatorsUtility.AddUiIndicator(changeBufferCommands, UIIndicatorType.Hungry, ghost);
                            changeBuffer.AddComponent(ghost,
                                new Hungry
                                {
                                    hungryEndTime =
                                        elapsedTime + rnd.NextFloat(hungryRange.x, hungryRange.y)
                                });
                        }

                        if (__Components_Cold_FromEntity.HasComponent(ghost))
                        {
                            IndicatorsUtility.AddUiIndicator(changeBufferCommands, UIIndicatorType.Cold, ghost);
                        }
                    }
                }

                var entity = changeBuffer.Instantiate(prefab);
                changeBuffer.SetComponent(entity, translation);
                changeBuffer.SetComponent(entity, rotation);
                changeBuffer.AddComponent(entity, localToWorld);
                changeBuffer.AddComponent(entity, citizenData);
                var currentHealth = health.currentHealth;
                // Health keeps its fraction. Example: 30 of a research-adjusted 60 is 0.5, so a
                // citizen prefab with max 40 starts at 20. The clamp keeps the fraction between 0
                // and 1.
                float maxHealth = healthAffectUtility.GetData(unitEntity).maxHealth;
                var clampedCurrentHealth = math.clamp(currentHealth, 0, maxHealth);
                var fillPercent = clampedCurrentHealth / maxHealth;
                changeBuffer.SetComponent(entity, new Health { currentHealth = __Components_HealthBase_FromEntity[prefab].value.Value.maxHealth * fillPercent });
                
                // The citizen takes the unit's place in its home's housemate buffer.
                // ParentBuildingState is copied even when that home has no buffer.
                if (__Components_SystemStateComponents_ParentBuildingState_FromEntity.HasComponent(unitEntity))
                {
                    var parentBuildingState =
                        __Components_SystemStateComponents_ParentBuildingState_FromEntity[unitEntity];
                    if (!parentBuildingState.value.Equals(Entity.Null) &&
                        housemateBufferRW.HasComponent(parentBuildingState.value))
                    {
                        var parentBuildingBuffer = housemateBufferRW[parentBuildingState.value];

                        for (var i = 0; i < parentBuildingBuffer.Length; i++)
                        {
                            var housemateData = parentBuildingBuffer[i];
                            if (housemateData.citizen.Equals(unitEntity))
                            {
                                parentBuildingBuffer.RemoveAt(i);
                                changeBuffer.AppendToBuffer(parentBuildingState.value,
                                    new Housemate {citizen = entity});
                                break;
                            }
                        }
                    }

                    changeBuffer.AddComponent(entity, parentBuildingState);
                }

                // Homeless and Hungry get new random timers instead of the unit's values, while
                // Cold data is copied as it is.
                if (__Components_RawComponents_Homeless_FromEntity.HasComponent(unitEntity))
                {
                    changeBuffer.AddComponent(entity,
                        new Homeless { timeLeft = elapsedTime + rnd.NextFloat(homelessRange.x, homelessRange.y) });
                    IndicatorsUtility.AddIndicator(changeBufferCommands, IndicatorType.Homeless, entity);
                    IndicatorsUtility.AddUiIndicator(changeBufferCommands, UIIndicatorType.Homeless, entity);
                }

                if (__Components_RawComponents_Hungry_FromEntity.HasComponent(unitEntity))
                {
                    IndicatorsUtility.RemoveUiIndicator(changeBufferCommands, UIIndicatorType.Hungry, unitEntity);
                    IndicatorsUtility.AddUiIndicator(changeBufferCommands, UIIndicatorType.Hungry, entity);
                    changeBuffer.AddComponent(entity,
                        new Hungry { hungryEndTime = elapsedTime + rnd.NextFloat(hungryRange.x, hungryRange.y) });
                }

                if (__Components_Cold_FromEntity.HasComponent(unitEntity))
                {
                    IndicatorsUtility.RemoveUiIndicator(changeBufferCommands, UIIndicatorType.Cold, unitEntity);
                    IndicatorsUtility.AddUiIndicator(changeBufferCommands, UIIndicatorType.Cold, entity);
                    changeBuffer.AddComponent(entity,
                        __Components_Cold_FromEntity[unitEntity]);
                }
                
                // A squad member also requests a squads update.
                if (__Components_RawComponents_SquadMarker_FromEntity.HasComponent(unitEntity))
                {
                    gameStateArchetypesStorage.UpdateGameState(changeBuffer, GameStateUpdateTaskType.Squads);
                }

                gameStateArchetypesStorage.UpdateGameState(changeBuffer, GameStateUpdateTaskType.Units);
                gameStateArchetypesStorage.UpdateGameState(changeBuffer, GameStateUpdateTaskType.Buildings);
                gameStateArchetypesStorage.UpdateGameState(changeBuffer, GameStateUpdateTaskType.Population);
                // The unit is removed through the destroy buffer. Its values were already copied
                // into the commands recorded above.
                destroyBuffer.DestroyEntity(unitEntity);
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var unitEntityArray = chunk.GetNativeArray(__unitEntityTypeHandle);
                var translationArrayRO = chunk.GetNativeArray(__translationTypeHandle);
                var rotationArrayRO = chunk.GetNativeArray(__rotationTypeHandle);
                var localToWorldArrayRO = chunk.GetNativeArray(__localToWorldTypeHandle);
                var healthArrayRO = chunk.GetNativeArray(__healthTypeHandle);
                var citizenArrayRO = chunk.GetNativeArray(__citizenTypeHandle);
                for (int i = 0, chunkEntityCount = chunk.Count; i != chunkEntityCount; i++)
                {
                    var indexInQuery = indexOfFirstEntityInQuery + i;
                    OriginalLambdaBody(unitEntityArray[i], indexInQuery, translation:
                        translationArrayRO[i], rotation:
                        rotationArrayRO[i], localToWorld:
                        localToWorldArrayRO[i], health:
                        healthArrayRO[i], citizen:
                        citizenArrayRO[i]);
                }
            }
        }

        /// <summary>
        /// Cancels entry index in each matched trainer. When additionalRemoveCount is positive, it
        /// also cancels up to that many later-found entries of the same unit, searching from the
        /// back.
        /// </summary>
        [BurstCompile]
        [NoAlias]
        internal struct ArmyTrainer_HandleTrainCancelCommandJob_Job : IJobEntityBatch
{
            public GameStateArchetypesStorage gameStateArchetypesStorage;
            public EntityCommandBuffer changeBuffer;
            public NativeReference<ResourcesChangeTracker> resourceContainer;
            public float elapsedTime;
            public bool freeConstructionAndTrain;
            public int index;

            [ReadOnly] public ComponentDataFromEntity<Translation> translationsData;
            [ReadOnly] public ComponentDataFromEntity<Homeless> homelessData;
            [ReadOnly] public ComponentDataFromEntity<Disease> diseaseData;
            [ReadOnly] public ComponentDataFromEntity<PriceBase> pricesData;
            [ReadOnly] public ComponentDataFromEntity<Hungry> hungryData;
            [ReadOnly] public ComponentDataFromEntity<Cold> coldData;
            [ReadOnly] public ComponentDataFromEntity<ParentBuildingState> parentBuildingStateData;
            [ReadOnly] public NativeParallelHashMap<int, Entity> prefabMap;
            public int additionalRemoveCount;
            
            public BufferTypeHandle<UnitTrainingProcess> __unitTrainingProcessesTypeHandle;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(DynamicBuffer<UnitTrainingProcess> unitTrainingProcesses)
            {
                var changeBufferCommands = new CommandBufferCommands(changeBuffer);
                ArmyTrainingSystem.CancelTrain(unitTrainingProcesses[index], changeBuffer, translationsData,
                    homelessData, diseaseData, pricesData, hungryData, coldData, parentBuildingStateData,
                    resourceContainer, prefabMap, changeBufferCommands,
                    elapsedTime, freeConstructionAndTrain);

                // -1 stands in as the unit id when no extra removals are asked for, and the loop
                // below then breaks at once.
                var unitToClearID = additionalRemoveCount > 0 ? unitTrainingProcesses[index].UnitId : -1;
                unitTrainingProcesses[index].Dispose();
                unitTrainingProcesses.RemoveAt(index);
                
                // Example with Shift (4), queue [A, B, A, A, A, A, A] and index 0: after the first
                // removal, the back-to-front scan removes four A entries, leaving [B, A].
                for (int i = unitTrainingProcesses.Length - 1; i >= 0; i--)
                {
                    if (additionalRemoveCount <= 0)
                    {
                        break;
                    }

                    if (unitTrainingProcesses[i].UnitId == unitToClearID)
                    {
                        ArmyTrainingSystem.CancelTrain(unitTrainingProcesses[i], changeBuffer, translationsData,
                            homelessData, diseaseData, pricesData, hungryData, coldData, parentBuildingStateData,
                            resourceContainer, prefabMap,  changeBufferCommands,
                            elapsedTime, freeConstructionAndTrain);
                        unitTrainingProcesses[i].Dispose();
                        unitTrainingProcesses.RemoveAt(i);
                        additionalRemoveCount--;
                    }
                }
                gameStateArchetypesStorage.UpdateGameState(changeBuffer, GameStateUpdateTaskType.Buildings);
                gameStateArchetypesStorage.UpdateGameState(changeBuffer, GameStateUpdateTaskType.Population);
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var unitTrainingProcessesAccessor = chunk.GetBufferAccessor(__unitTrainingProcessesTypeHandle);
                for (int i = 0, chunkEntityCount = chunk.Count; i != chunkEntityCount; i++)
                {
                    var unitTrainingProcesses = unitTrainingProcessesAccessor[i];
                    OriginalLambdaBody(unitTrainingProcesses);
                }
            }
        }

        /// <summary>
        /// Copies the two asynchronous query arrays into the lists that HandleTrainCommandJob
        /// consumes.
        /// </summary>
        [BurstCompile]
        [NoAlias]
        private struct ArmyTrainingSystem_LambdaJob_4_Job : IJob
        {
            public NativeArray<Entity> healthyCitizens;
            public NativeArray<Entity> citizensWithDisease;
            public NativeList<Entity> healthyCitizensList;
            public NativeList<Entity> citizensWithDiseaseList;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody()
            {
                healthyCitizensList.AddRange(healthyCitizens);
                citizensWithDiseaseList.AddRange(citizensWithDisease);
            }

            public void Execute()
            {
                OriginalLambdaBody();
            }
        }

        /// <summary>
        /// Builds the job queries and the cached read-only type handles. Each description states
        /// its component access, so the scheduled jobs get the right dependencies.
        /// </summary>
        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();
            Clear_train_processes_job_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]{ComponentType.ReadOnly<UnitTrainingProcess>()},
                Any = new ComponentType[0],
                None = new ComponentType[0],
                Options = EntityQueryOptions.Default
            });
            // _trainerDestroyQuery and the job query are the same object, so the emptiness check
            // matches exactly what the job would visit.
            _trainerDestroyQuery = AryTrainer_Handle_Trainer_Destroy_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]{ComponentType.ReadOnly<BuildingDestroyRequest>(), ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<UnitTrainer>(), ComponentType.ReadWrite<UnitTrainingProcess>()},
                Any = new ComponentType[0],
                None = new ComponentType[]{ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<CurrentBuildingForConstruction>()},
                Options = EntityQueryOptions.Default
            });
            // Selected is required, so a disband command affects every selected unit matching this
            // query.
            ArmyTrainer_HandleUnitsDisband_job_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]{ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<Rotation>(), ComponentType.ReadOnly<LocalToWorld>(), ComponentType.ReadOnly<Health>(), ComponentType.ReadOnly<Citizen>(), ComponentType.ReadOnly<Unit>(), ComponentType.ReadOnly<Selected>(), ComponentType.ReadOnly<PriceBase>(), ComponentType.ReadOnly<HealthBase>()},
                Any = new ComponentType[0],
                None = new ComponentType[]{ComponentType.ReadOnly<Summoned>(), ComponentType.ReadOnly<Enemy>(), ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<Dead>(), ComponentType.ReadOnly<Exploded>()},
                Options = EntityQueryOptions.Default
            });
            // A cancel command affects only selected trainers that have a queue.
            ArmyTrainer_HandleTrainCancelCommandJob_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]{ComponentType.ReadOnly<Selected>(), ComponentType.ReadWrite<UnitTrainingProcess>()},
                Any = new ComponentType[0],
                None = new ComponentType[0],
                Options = EntityQueryOptions.Default
            });
            _threadRandomQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]{ComponentType.ReadOnly<ThreadRandomSingleton>()},
                Any = new ComponentType[0],
                None = new ComponentType[0],
                Options = EntityQueryOptions.Default
            });
            _sessionTimeQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]{ComponentType.ReadOnly<CurrentSessionTimeSingleton>()},
                Any = new ComponentType[0],
                None = new ComponentType[0],
                Options = EntityQueryOptions.Default
            });
            _trainCommandQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]{ComponentType.ReadOnly<UnitTrainCommand>()},
                Any = new ComponentType[0],
                None = new ComponentType[0],
                Options = EntityQueryOptions.Default
            });
            _trainCancelCommandQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]{ComponentType.ReadOnly<UnitTrainCancelCommand>()},
                Any = new ComponentType[0],
                None = new ComponentType[0],
                Options = EntityQueryOptions.Default
            });
            __Components_RawComponents_BuildingDestroyRequest_RO_ComponentTypeHandle = GetComponentTypeHandle<Components.RawComponents.BuildingDestroyRequest>(true);
            __Unity_Transforms_Translation_RO_ComponentTypeHandle = GetComponentTypeHandle<Unity.Transforms.Translation>(true);
            __Unity_Transforms_Rotation_RO_ComponentTypeHandle = GetComponentTypeHandle<Unity.Transforms.Rotation>(true);
            __Unity_Transforms_LocalToWorld_RO_ComponentTypeHandle = GetComponentTypeHandle<Unity.Transforms.LocalToWorld>(true);
            __Components_Health_RO_ComponentTypeHandle = GetComponentTypeHandle<Components.Health>(true);
            __Components_Citizen_RO_ComponentTypeHandle = GetComponentTypeHandle<Components.Citizen>(true);
        }
    }
}
