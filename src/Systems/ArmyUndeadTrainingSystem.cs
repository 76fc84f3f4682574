/*
 * Runs unit training for the Undead faction's trainer buildings: it spends resources when a train
 * command arrives, advances each trainer's queue, spawns finished units, and refunds or releases
 * citizens when an entry is cancelled or its building is lost. One persistent
 * ResourcesChangeTracker is reset at the start of each update and then read and written in turn by
 * the jobs on the Dependency chain; the end-update step applies the result through the change
 * command buffer. Undead citizens are tied up in a queue entry as one InTraining citizen plus
 * ghost citizens, all parked off-map. When the entry finishes they are destroyed; when it is
 * cancelled or its building is destroyed they are returned near the building. Entries are
 * UnitTrainingProcess buffer elements and only the head of each trainer's queue advances.
 * Structural changes go through ECBs, so what one job records is not visible to later jobs in the
 * same frame.
 */
#region

using Attributes;
using Components;
using Components.Commands;
using Components.Commands.UnitCommands;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Structs;
using static ScriptableObjectDefinitions.MissionConfiguration;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.NativeContainers;
using Utility.EnumsStorage;
using UpdateInGroupAttribute = Unity.Entities.UpdateInGroupAttribute;
using Rotation = Unity.Transforms.Rotation;
using Random = Unity.Mathematics.Random;

#endregion

namespace Systems
{
    [FactionSystem(GameFaction.Undead)]
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public class ArmyUndeadTrainingSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Union of the command-driven query and the destroy-request query; it is used only as the
        /// RequireForUpdate gate, so the system idles when nothing matches either description.
        /// </summary>
        private EntityQuery _updateQuery;
        private EntityQuery _disbandQuery;
        private EntityQuery _clearTrainerQuery;
        private EntityQuery _trainerCancelQuery;
        private EntityQuery _trainerDestroyQuery;
        private EntityQuery _processTrainersQuery;
        private EntityQuery _availableTrainingUnitQuery;
        /// <summary>
        /// Persistent tracker that the scheduled jobs share one after another; each job copies
        /// Value, edits the copy and writes it back, so the jobs must stay serialized on
        /// Dependency.
        /// </summary>
        private NativeReference<ResourcesChangeTracker> _resourceContainer;
        /// <summary>
        /// Built in OnCreateSimulation and refreshed by ProcessTrainersJob.Schedule before it is
        /// copied into that job.
        /// </summary>
        private Navigation _navigationUtility;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            var builder = new QueryBuilder();

            // Matches command entities or trainers that already own a queue, as long as they are
            // not under construction.
            var updateQuery = builder
                .Any<UnitTrainCommand, UnitDisbandCommand, UnitTrainCancelCommand>()
                .AnyBuffer<UnitTrainingProcess>()
                .None<InConstruction, CurrentBuildingForConstruction>()
                .GetDesc();


            // Trainers asked to be destroyed that still hold a queue and are not yet in delayed
            // destruction.
            var removerQuery = builder
                .All<UnitTrainer, BuildingDestroyRequest>()
                .AllBuffer<UnitTrainingProcess>()
                .None<DelayedDestroy, CurrentBuildingForConstruction>()
                .GetDesc();

            // Selected, living, own (not Enemy, not Summoned) units; HandleUnitsDisbandJob further
            // skips units whose UnitBase data marks disband as disabled.
            var disbandQuery = builder
                .None<Summoned, Enemy, DelayedDestroy>()
                .None<Dead, Exploded>()
                .All<Unit, Selected, HealthBase>()
                .All<UnitBase>()
                .GetDesc();

            // Every entity with a training buffer, whatever its state; ClearTrainProcessJob uses
            // it to find trainers whose queue has emptied.
            var allBuffer = builder
                .AllBuffer<UnitTrainingProcess>()
                .GetDesc();

            // Selected trainers that are not being destroyed; paired with the cancel command,
            // whose parameter is a queue index.
            var cancelQuery = builder
                .AllBuffer<UnitTrainingProcess>()
                .All<UnitTrainer, Translation, Selected>()
                .None<
                    DelayedDestroy,
                    BuildingDestroyRequest,
                    CurrentBuildingForConstruction
                >()
                .GetDesc();


            // Trainers whose queue must be fully released because the building was disabled or
            // asked to be destroyed.
            var trainerDestroy = builder
                .AllBuffer<UnitTrainingProcess>()
                .All<UnitTrainer, Translation>()
                .Any<UndeadDisabled, BuildingDestroyRequest>()
                .None<DelayedDestroy, CurrentBuildingForConstruction>()
                .GetDesc();

            // Trainers that can advance their queue: not disabled, not upgrading and not on their
            // way out. Progress and the buffer are the two things the job writes through its
            // handles.
            var processTrainersQuery = builder
                .AllBuffer<UnitTrainingProcess>(false)
                .All<Progress>(false)
                .All<Rotation, UnitTrainer, Translation, BuildingBase>()
                .None<UndeadDisabled>()
                .None<InUpgrade, DelayedDestroy, BuildingDestroyRequest>()
                .GetDesc();

            // Citizens free to be consumed by a new training entry: alive, not already training
            // and not used as a ghost.
            var availableTrainingUnitQuery = builder
                .All<UndeadCitizen>()
                .None<Dead, InTraining, GhostCitizen>()
                .GetDesc();


            _updateQuery = GetEntityQuery(updateQuery, removerQuery);
            _disbandQuery = GetEntityQuery(disbandQuery);
            _clearTrainerQuery = GetEntityQuery(allBuffer);
            _trainerCancelQuery = GetEntityQuery(cancelQuery);
            _trainerDestroyQuery = GetEntityQuery(trainerDestroy);
            _processTrainersQuery = GetEntityQuery(processTrainersQuery);
            _availableTrainingUnitQuery = GetEntityQuery(availableTrainingUnitQuery);
            // The system also waits for the running-game and settings singletons, so no training
            // advances before a session is running.
            RequireForUpdate(_updateQuery);
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();

            // ClearMemory gives a zeroed tracker before the first update; OnUpdateSimulation then
            // overwrites it with a fresh value each frame anyway.
            _resourceContainer =
                new NativeReference<ResourcesChangeTracker>(Allocator.Persistent,
                    NativeArrayOptions.ClearMemory);
            _navigationUtility = Navigation.Initialize(this);
        }


        /// <summary>
        /// Bundles the system with its change and destroy command buffers so every job's Schedule
        /// gets the same ECBs.
        /// </summary>
        internal class JobContext : SystemJobContext<ArmyUndeadTrainingSystem>
        {
            public JobContext(ArmyUndeadTrainingSystem system)
                : base(system, system.ChangeCommandBuffer, system.DestroyCommandBuffer)
            {
            }
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            // The IsCreated check keeps Dispose from running on a container that was never
            // allocated.
            if (_resourceContainer.IsCreated)
                _resourceContainer.Dispose();
        }


        /// <summary>
        /// Order matters: disband and new training are recorded first, then cancellations and
        /// destruction release entries, then surviving queues advance, and only then are empty
        /// queues cleared and the resource change applied.
        /// </summary>
        protected override void OnUpdateSimulation()
        {
            var context = new JobContext(this);
            // Starts every frame from an empty tracker so refunds and spending from earlier frames
            // are not applied twice.
            _resourceContainer.Value = new ResourcesChangeTracker();
            Dependency = ResourceUtility.ScheduleBeginUpdateResource(this, _resourceContainer, Dependency);

            if (HasSingleton<UnitDisbandCommand>())
                Dependency = HandleUnitsDisbandJob.Schedule(context, Dependency);

            if (HasSingleton<UnitTrainCommand>())
                Dependency = HandleTrainingCommandJob.Schedule(context, Dependency);


            if (HasSingleton<UnitTrainCancelCommand>())
                Dependency = HandleTrainerDestroyAndCancelJob.Schedule(context, _trainerCancelQuery, Dependency);

            // Runs every frame, not only on commands, because destroy requests and UndeadDisabled
            // can appear without any player input.
            Dependency = HandleTrainerDestroyAndCancelJob.Schedule(context, _trainerDestroyQuery, Dependency);
            Dependency = ProcessTrainersJob.Schedule(context, Dependency);

            // On a frame with a train command, new entries are only appended when the change
            // buffer plays back, so a trainer's buffer can still read as empty here; skipping the
            // clear keeps its RemoveComponent from cancelling those appends.
            if (!HasSingleton<UnitTrainCommand>())
                Dependency = ClearTrainProcessJob.Schedule(context, Dependency);


            // Applies the accumulated tracker through the change ECB, after every job above has
            // written its part.
            Dependency = ResourceUtility.ScheduleEndUpdateResource(this, _resourceContainer, ChangeCommandBuffer,
                Dependency);
        }

        /// <summary>
        /// Releases queue entries either one at a time (player cancel) or all at once (building
        /// disabled or destroyed), returning citizens near the building, killing them if the
        /// building was destroyed by damage, and refunding the unit's price otherwise.
        /// </summary>
        [BurstCompile]
        internal struct HandleTrainerDestroyAndCancelJob : IJobEntityBatch
        {
            /// <summary>
            /// Queue index to cancel, or -1 when no cancel command exists this frame; ignored for
            /// chunks handled as a destroy.
            /// </summary>
            [ReadOnly] private int _commandIndex;
            [ReadOnly] private float _elapsedTime;
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabMap;
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
            [ReadOnly] private EntityTypeHandle _entityTypeHandle;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandle;
            [ReadOnly] private ComponentTypeHandle<UndeadDisabled> _undeadDisabledHandle;
            [ReadOnly] private ComponentTypeHandle<BuildingDestroyRequest> _buildingDestroyRequestHandle;
            [NativeDisableParallelForRestriction] private BufferTypeHandle<UnitTrainingProcess> _unitTrainingProcessHandle;
            [ReadOnly] private ComponentDataFromEntity<PriceBase> _priceBase;
            [ReadOnly] private ComponentDataFromEntity<InTraining> _inTraining;
            private NativeReference<ResourcesChangeTracker> _resourceContainer;
            [WriteOnly] private EntityCommandBuffer _changeEcb;

            public static JobHandle Schedule(JobContext context, EntityQuery query, JobHandle jobHandle)
            {
                // Returns the incoming handle unchanged so an empty query adds nothing to the
                // dependency chain.
                if (query.IsEmptyIgnoreFilter)
                    return jobHandle;

                // The destroy query also reads the cancel parameter when a cancel command exists,
                // but there every chunk is handled as a destroy, so the index has no effect.
                var commandIndex = -1;
                
                if (context.System.HasSingleton<UnitTrainCancelCommand>())
                {
                    var commandEntity = context.System.GetSingletonEntity<UnitTrainCancelCommand>();
                    commandIndex = context.System.GetComponent<CommandParameterData>(commandEntity).parameter;
                }

                var system = context.System;
                var job = new HandleTrainerDestroyAndCancelJob
                {
                    _commandIndex = commandIndex,
                    _elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
                    _prefabMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap,
                    _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _entityTypeHandle = system.GetEntityTypeHandle(),
                    _translationHandle = system.GetComponentTypeHandle<Translation>(true),
                    _undeadDisabledHandle = system.GetComponentTypeHandle<UndeadDisabled>(true),
                    _buildingDestroyRequestHandle = system.GetComponentTypeHandle<BuildingDestroyRequest>(true),
                    _unitTrainingProcessHandle = system.GetBufferTypeHandle<UnitTrainingProcess>(),
                    _priceBase = system.GetComponentDataFromEntity<PriceBase>(true),
                    _inTraining = system.GetComponentDataFromEntity<InTraining>(true),
                    _resourceContainer = system._resourceContainer,
                    _changeEcb = context.ChangeEcb
                };

                return job.Schedule(query, jobHandle);
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var currentResourceData = _resourceContainer.Value;
                var entities = batchInChunk.GetNativeArray(_entityTypeHandle);
                var translations = batchInChunk.GetNativeArray(_translationHandle);
                var buildingDestroyArray = batchInChunk.GetNativeArray(_buildingDestroyRequestHandle);
                var spawnProcessArray = batchInChunk.GetBufferAccessor(_unitTrainingProcessHandle);
                var notPlayerDestroyProcess = batchInChunk.Has(_undeadDisabledHandle);
                // Seed mixes session time with the first entity's index so different chunks and
                // frames scatter returned citizens differently; e.g. elapsed 12.7 and index 40
                // give (uint)53.7 = 53.
                var random = Random.CreateFromIndex((uint)(1 + _elapsedTime + entities[0].Index));
                for (var i = 0; i < entities.Length; i++)
                {
                    // The chunk carries BuildingDestroyRequest only if the array is non-empty; on
                    // the cancel query it always is empty.
                    var fromBuildingDestroy = buildingDestroyArray.Length > 0;
                    var fromBulletHit = fromBuildingDestroy && buildingDestroyArray[i].FromDamage;
                    var trainingBuffer = spawnProcessArray[i];
                    // Once true, this stays true for the rest of the chunk; UndeadDisabled chunks
                    // start true, so both destroy cases release every entry and clear the queue.
                    notPlayerDestroyProcess |= fromBuildingDestroy;
                    // One base point per building, offset up to 5 on each axis; GetTranslation
                    // adds a second offset per citizen, so citizens land up to 10 units from the
                    // building on x and z.
                    var areaForGhostSpawn = translations[i].Value.xz + random.NextFloat2(-5, 5f);

                    for (int j = 0; j < trainingBuffer.Length; j++)
                    {
                        // For a player cancel only the entry at the command index is touched; a
                        // destroy processes every entry.
                        if (!notPlayerDestroyProcess && _commandIndex >= 0 && _commandIndex != j) continue;

                        var trainingProcessStruct = trainingBuffer[j];
                        for (var ghostIndex = 0; ghostIndex < trainingProcessStruct.GhostsLength; ghostIndex++)
                        {
                            var ghostEntity = trainingProcessStruct.GetGhost(ghostIndex);

                            // Dropping GhostCitizen makes the citizen count as available again to
                            // the training query.
                            _changeEcb.RemoveComponent<GhostCitizen>(ghostEntity);
                            _changeEcb.SetComponent(ghostEntity, GetTranslation(areaForGhostSpawn, ref random));

                            if (fromBulletHit)
                                _changeEcb.AddComponent(ghostEntity, new Dead(_elapsedTime));
                        }

                        // The loop above reads the ghosts before this call; CitizenEntity and
                        // UnitId are still read from the local copy afterwards.
                        trainingProcessStruct.Dispose();

                        // The cancelled entry is taken out of the queue; in the destroy case the
                        // whole buffer is cleared after the loop instead.
                        if (!notPlayerDestroyProcess && _commandIndex >= 0 && _commandIndex == j)
                            trainingBuffer.RemoveAt(j);

                        // Entries created with a peoplePrice of 0 have no citizen, which is why
                        // this is checked.
                        if (trainingProcessStruct.CitizenEntity != Entity.Null)
                        {
                            _changeEcb.SetComponent(trainingProcessStruct.CitizenEntity,
                                GetTranslation(areaForGhostSpawn, ref random));

                            if (fromBulletHit)
                                _changeEcb.AddComponent(trainingProcessStruct.CitizenEntity, new Dead(_elapsedTime));
                            if (_inTraining.HasComponent(trainingProcessStruct.CitizenEntity))
                                _changeEcb.RemoveComponent<InTraining>(trainingProcessStruct.CitizenEntity);
                        }

                        _gameStateArchetypesStorage.UpdateGameState(_changeEcb, GameStateUpdateTaskType.Buildings);
                        // Destruction by damage kills the citizens and gives no refund; any other
                        // release adds the prefab's PriceBase back to the tracker, e.g. a
                        // 30-resource unit puts 30 back into the current stock.
                        if (!fromBulletHit)
                        {
                            var unitNotSpawnPrefab = _prefabMap[trainingProcessStruct.UnitId];
                            var unitNotSpawnPriceBase = _priceBase[unitNotSpawnPrefab].Value();
                            currentResourceData.AddToCurrent(unitNotSpawnPriceBase);

                            _gameStateArchetypesStorage.UpdateGameState(_changeEcb, GameStateUpdateTaskType.Population);
                        }
                    }

                    if (notPlayerDestroyProcess)
                    {
                        trainingBuffer.Clear();
                    }
                }

                // Written back once per batch, after every entity, so all refunds of the chunk
                // land in the shared tracker together.
                _gameStateArchetypesStorage.UpdateGameState(_changeEcb, GameStateUpdateTaskType.Units);
                _resourceContainer.Value = currentResourceData;
            }

            /// <summary>
            /// Adds a fresh ±5 offset on x and z to the given point and lifts it to 3D with ToF3.
            /// </summary>
            private Translation GetTranslation(float2 position, ref Random rnd)
                => new() { Value = (position + rnd.NextFloat2(-5, 5f)).ToF3() };
        }


        /// <summary>
        /// Kills each selected unit that allows disbanding: health is zeroed, Dead is added and
        /// DelayedDestroy makes it sink before removal.
        /// </summary>
        [BurstCompile]
        internal struct HandleUnitsDisbandJob : IJobEntityBatch
        {
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
            [ReadOnly] private EntityTypeHandle _entityTypeHandle;
            [ReadOnly] private ComponentTypeHandle<UnitBase> _unitBaseHandle;
            [WriteOnly] private EntityCommandBuffer _changeEcb;

            public static JobHandle Schedule(JobContext context, JobHandle jobHandle)
            {
                if (context.System._disbandQuery.IsEmptyIgnoreFilter)
                    return jobHandle;

                var system = context.System;
                var job = new HandleUnitsDisbandJob
                {
                    _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _entityTypeHandle = system.GetEntityTypeHandle(),
                    _unitBaseHandle = system.GetComponentTypeHandle<UnitBase>(true),
                    _changeEcb = context.ChangeEcb
                };

                return job.Schedule(context.System._disbandQuery, jobHandle);
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var entities = batchInChunk.GetNativeArray(_entityTypeHandle);
                var units = batchInChunk.GetNativeArray(_unitBaseHandle);

                bool hasChanges = false;
                for (var i = 0; i < entities.Length; i++)
                {
                    var unit = units[i];
                    // Units flagged disbandDisabled in their UnitBase data are left alone and do
                    // not set hasChanges.
                    if (unit.value.Value.disbandDisabled) continue;
                    hasChanges = true;
                    var entity = entities[i];

                    _changeEcb.SetComponent(entity, new Health());
                    _changeEcb.AddComponent<Dead>(entity);

                    // Timing values for the sinking effect: a 1-second wait, then a downward move
                    // at speed 3, with removal after 2 seconds.
                    _changeEcb.AddComponent(entity,
                        new DelayedDestroy
                        {
                            timeLeft = 2,
                            undergroundMoveVelocity = 3f,
                            timeDelayBeforeMove = 1,
                        });
                }

                // Game state is only marked for refresh when at least one unit in the batch was
                // disbanded.
                if (!hasChanges)
                    return;
                
                _gameStateArchetypesStorage.UpdateGameState(_changeEcb, GameStateUpdateTaskType.Units);
                _gameStateArchetypesStorage.UpdateGameState(_changeEcb, GameStateUpdateTaskType.Buildings);
                _gameStateArchetypesStorage.UpdateGameState(_changeEcb, GameStateUpdateTaskType.Population);
            }
        }

        /// <summary>
        /// Single-threaded job that handles one train command: it spends the price once, then gives
        /// each trainer registered for the unit id one new queue entry, as long as enough free
        /// citizens remain.
        /// </summary>
        [BurstCompile]
        private struct HandleTrainingCommandJob : IJob
        {
            [ReadOnly] private int _unitId;
            /// <summary>
            /// The array of free citizens is freed by the job system when this job finishes, so it
            /// must not be used after scheduling.
            /// </summary>
            [ReadOnly] [DeallocateOnJobCompletion]
            private NativeArray<Entity> _entityToTraining;
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
            [ReadOnly] private NativeParallelHashMap<int, TrainItemState> _shopState;
            [ReadOnly] private NativeParallelMultiHashMap<int, Entity> _entitiesForTrainByUnitID;
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
            [ReadOnly] private ComponentDataFromEntity<PriceBase> _priceBaseData;
            [ReadOnly] private ComponentDataFromEntity<UndeadCitizen> _undeadCitizenData;
            [ReadOnly] private BufferFromEntity<UnitTrainingProcess> _unitTrainingProcessBuffer;
            private NativeReference<ResourcesChangeTracker> _resourceContainer;
            [WriteOnly] private EntityCommandBuffer _changeEcb;

            public static JobHandle Schedule(JobContext context, JobHandle jobHandle)
            {
                var commandEntity = context.System.GetSingletonEntity<UnitTrainCommand>();
                // Shop prices and train times come from the type of trainer currently selected, so
                // the same unit id can cost differently in different building types.
                var trainerType = GameState.SelectedBuildingsState.currentTrainerType;
                var job = new HandleTrainingCommandJob
                {
                    _unitId = context.System.GetComponent<CommandParameterData>(commandEntity).parameter,
                    _entityToTraining =
                        context.System._availableTrainingUnitQuery.ToEntityArray(Allocator.TempJob),
                    _prefabsMap = context.System.GetSingleton<PrefabsMapSingleton>().prefabsMap,
                    _shopState = GameState.GetShopStatesByType(trainerType),
                    _entitiesForTrainByUnitID = GameState.EntitiesForTrainByUnitID,
                    _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _priceBaseData = context.System.GetComponentDataFromEntity<PriceBase>(true),
                    _undeadCitizenData = context.System.GetComponentDataFromEntity<UndeadCitizen>(true),
                    _unitTrainingProcessBuffer = context.System.GetBufferFromEntity<UnitTrainingProcess>(true),
                    _resourceContainer = context.System._resourceContainer,
                    _changeEcb = context.ChangeEcb
                };

                return job.Schedule(jobHandle);
            }

            public void Execute()
            {
                // An id the shop does not list is logged and ignored: nothing is spent and no
                // queue is touched.
                if (!_shopState.ContainsKey(_unitId))
                {
                    Debug.LogError(string.Format("Missing training item for id '{0}'.", _unitId));
                    return;
                }

                var trainItemState = _shopState[_unitId];
                var resourceChangeTracker = _resourceContainer.Value;
                // Free citizens count as the unemployed resource here, taken before those
                // converted this frame are filtered out below.
                resourceChangeTracker.SetUnemployed(_entityToTraining.Length);
                resourceChangeTracker.SetAllowance(trainItemState.buyPrice.allowancePrice);
                resourceChangeTracker.SetSpreader(trainItemState.buyPrice.spreaderPrice);

                // SpentCurrent acts on the local copy; when it reports false, the copy, with the
                // counts set above, is dropped and nothing is written back.
                bool notSpending = !resourceChangeTracker.SpentCurrent(trainItemState.buyPrice);
                if (notSpending)
                    return;

                _resourceContainer.Value = resourceChangeTracker;

                var prefab = _prefabsMap[_unitId];
                // peoplePrice is how many citizens one entry consumes: the first becomes the
                // training citizen and the rest become ghosts.
                var requiredUnits = _priceBaseData[prefab].Value().peoplePrice;
                var trainerIndex = 0;

                // Guards against issuing AddBuffer twice for a trainer listed more than once under
                // the same unit id.
                var pushedTrainers = new NativeParallelHashSet<Entity>(_entitiesForTrainByUnitID.Capacity,
                    Allocator.Temp);

                var availableEntities = new NativeList<Entity>(_entityToTraining.Length, Allocator.Temp);

                for (var i = 0; i < _entityToTraining.Length; i++) //remove convertible units
                    if (!_undeadCitizenData[_entityToTraining[i]].convertedThisFrame)
                        availableEntities.Add(_entityToTraining[i]);

                var multiHash = _entitiesForTrainByUnitID;
                var hasValue = multiHash.TryGetFirstValue(_unitId, out var entity, out var iterator);
                for (; hasValue; hasValue = multiHash.TryGetNextValue(out entity, ref iterator))
                {
                    // The ECB adds the buffer before it appends to it, so on playback the append
                    // finds a buffer even for a trainer that had none.
                    if (!pushedTrainers.Contains(entity))
                        if (!_unitTrainingProcessBuffer.HasComponent(entity))
                        {
                            _changeEcb.AddBuffer<UnitTrainingProcess>(entity);
                            pushedTrainers.Add(entity);
                        }

                    // Stops at the first trainer that cannot be fully supplied; e.g. peoplePrice 3
                    // and 7 free citizens feed two trainers with indexes 0–2 and 3–5, then 6+3 > 7
                    // breaks. With a peoplePrice of 0 this never breaks, so every listed trainer
                    // gets an entry.
                    if (trainerIndex + requiredUnits > availableEntities.Length)
                    {
                        break;
                    }

                    var processData = new UnitTrainingProcess
                    {
                        TimeToTrainingEnd = trainItemState.timeToTrain,
                        FullTime = trainItemState.timeToTrain,
                        UnitId = _unitId
                    };

                    for (int i = 0; i < requiredUnits; i++)
                    {
                        var availableUnitEntity = availableEntities[trainerIndex + i];

                        // Only the first citizen carries InTraining; the others are tagged
                        // GhostCitizen so the training query and other systems skip them.
                        if (i == 0)
                        {
                            processData.CitizenEntity = availableUnitEntity;
                            _changeEcb.AddComponent<InTraining>(availableUnitEntity);
                        }
                        else
                        {
                            processData.AddGhost(availableUnitEntity);
                            _changeEcb.AddComponent<GhostCitizen>(availableUnitEntity);
                        }

                        // Every consumed citizen is moved far below the map while it trains;
                        // cancel or destroy moves it back near the building.
                        _changeEcb.SetComponent(availableUnitEntity,
                            new Translation { Value = new float3(0, -999, 0) });
                    }

                    // Moves past the citizens just used so the next trainer takes a disjoint set.
                    trainerIndex += requiredUnits;
                    // Progress is what makes the trainer match the processing query; its value
                    // starts at zero, and ProcessTrainersJob reads zero as the signal to switch
                    // the building visuals on.
                    _changeEcb.AddComponent<Progress>(entity);
                    _changeEcb.AppendToBuffer(entity, processData);
                }

                _gameStateArchetypesStorage.UpdateGameState(_changeEcb, GameStateUpdateTaskType.Buildings);
                _gameStateArchetypesStorage.UpdateGameState(_changeEcb, GameStateUpdateTaskType.Population);
            }
        }

        /// <summary>
        /// Advances the head entry of each trainer's queue, updates its progress bar and, when the
        /// time runs out and the faction limits allow, spawns the unit, sends it to the rally point
        /// if there is one and destroys the citizens it consumed.
        /// </summary>
        [BurstCompile]
        internal struct ProcessTrainersJob : IJobEntityBatch
        {
            [ReadOnly] private int _armyLimit;
            [ReadOnly] private int _armyUnitCount;
            [ReadOnly] private int _spreaderLimit;
            [ReadOnly] private int _spreaderUnitCount;
            [ReadOnly] private float _elapsedTime;
            [ReadOnly] private float _deltaTime;
            [ReadOnly] private GlobalMap _globalMap;
            [ReadOnly] private UnitSpawnUtility.JobThread _spawnUtility;
            [ReadOnly] private NativeParallelHashMap<int, float> _trainingModify;
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
            [ReadOnly] private BuildingProcessVisualsUtility _buildingProcessVisualsUtility;
            [ReadOnly] private EntityTypeHandle _entityTypeHandle;
            [ReadOnly] private ComponentTypeHandle<TownHall> _townHallHandle;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandle;
            [ReadOnly] private ComponentTypeHandle<UnitTrainer> _unitTrainerHandle;
            [ReadOnly] private ComponentTypeHandle<BuildingBase> _buildingBaseHandle;
            [ReadOnly] private ComponentTypeHandle<ProgressBarReference> _progressBarReferenceHandle;
            [ReadOnly] private ComponentDataFromEntity<PriceBase> _priceBaseDataRO;
            [NativeDisableParallelForRestriction] private ComponentTypeHandle<Progress> _progressHandle;
            [NativeDisableParallelForRestriction] private BufferTypeHandle<UnitTrainingProcess> _unitTrainingProcessHandle;
            [NativeDisableParallelForRestriction] private ComponentDataFromEntity<BarFillPercent> _barFillPercentData;
            private Navigation _navigationUtility;
            [WriteOnly] private EntityCommandBuffer _changeEcb;
            [WriteOnly] private EntityCommandBuffer _destroyEcb;

            public static JobHandle Schedule(JobContext context, JobHandle jobHandle)
            {
                // Nothing advances while the game is paused (timeScale 0) or when no trainer
                // matches.
                if (UnityEngine.Time.timeScale <= 0 || context.System._processTrainersQuery.IsEmptyIgnoreFilter)
                    return jobHandle;

                // Refreshes the shared navigation helper on the main thread before its copy goes
                // into the job.
                context.System._navigationUtility.Update(context.System);

                var job = new ProcessTrainersJob
                {
                    _armyLimit = GameState.CommonState.undeadArmyMaxAllowance,
                    _armyUnitCount = GameState.CommonState.undeadArmyAllowance,
                    _spreaderLimit = GameState.CommonState.undeadMaxSpreader,
                    _spreaderUnitCount = GameState.CommonState.undeadSpreader,
                    _elapsedTime = context.System.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
                    _deltaTime = context.System.Time.DeltaTime,
                    _globalMap = context.System.GetSingleton<GlobalMapFriendlySingleton>().Container,
                    _spawnUtility = UnitSpawnUtility.JobThread.Init(context.System, GameState.PrefabsMap,
                        GameState.Settings),
                    _trainingModify =
                        context.System.GetSingleton<ResearchContainerSingleton>().Container.TrainingTimeModify,
                    _prefabsMap = GameState.PrefabsMap,
                    _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _buildingProcessVisualsUtility = BuildingProcessVisualsUtility.Initialize(context.System),
                    _entityTypeHandle = context.System.GetEntityTypeHandle(),
                    _townHallHandle = context.System.GetComponentTypeHandle<TownHall>(true),
                    _translationHandle = context.System.GetComponentTypeHandle<Translation>(true),
                    _unitTrainerHandle = context.System.GetComponentTypeHandle<UnitTrainer>(true),
                    _buildingBaseHandle = context.System.GetComponentTypeHandle<BuildingBase>(true),
                    _progressBarReferenceHandle = context.System.GetComponentTypeHandle<ProgressBarReference>(true),
                    _progressHandle = context.System.GetComponentTypeHandle<Progress>(),
                    _unitTrainingProcessHandle = context.System.GetBufferTypeHandle<UnitTrainingProcess>(),
                    _priceBaseDataRO = context.System.GetComponentDataFromEntity<PriceBase>(true),
                    _barFillPercentData = context.System.GetComponentDataFromEntity<BarFillPercent>(),
                    _navigationUtility = context.System._navigationUtility,
                    _changeEcb = context.ChangeEcb,
                    _destroyEcb = context.DestroyEcb
                };
                // The research and global-map singletons are read-only here; the job waits on
                // their current writers and then registers itself as a reader so later writers
                // wait for it.
                jobHandle = context.System.GetReadDependency<ResearchContainerSingleton>(jobHandle);
                jobHandle = context.System.GetReadDependency<GlobalMapFriendlySingleton>(jobHandle);
                jobHandle = job.Schedule(context.System._processTrainersQuery, jobHandle);
                context.System.AddReadDependency<ResearchContainerSingleton>(jobHandle);
                context.System.AddReadDependency<GlobalMapFriendlySingleton>(jobHandle);
                
                
                return jobHandle;
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var entities = batchInChunk.GetNativeArray(_entityTypeHandle);
                var progressArray = batchInChunk.GetNativeArray(_progressHandle);
                var translationArray = batchInChunk.GetNativeArray(_translationHandle);
                var trainerArray = batchInChunk.GetNativeArray(_unitTrainerHandle);
                var buildingArray = batchInChunk.GetNativeArray(_buildingBaseHandle);
                var barReferenceNativeArray = batchInChunk.GetNativeArray(_progressBarReferenceHandle);
                var trainingProcessBuffers = batchInChunk.GetBufferAccessor(_unitTrainingProcessHandle);
                var hasTownHall = batchInChunk.Has(_townHallHandle);

                // Temporary search containers created once per batch and cleared before each edge
                // search in ProcessFlagPoint, so the path searches reuse their memory.
                var openClosedSet = new OpenClosedSet
                {
                    OpenSet = new NativeHeap<AStarTopLevelNode>(10, Allocator.Temp),
                    ClosedSet = new NativeParallelHashMap<int, AStarTopLevelNode>(10, Allocator.Temp)
                };
                // Same seeding as the destroy job: session time plus the first entity's index,
                // truncated to uint.
                var random = Random.CreateFromIndex((uint)(1 + _elapsedTime + entities[0].Index));
                for (var i = 0; i < entities.Length; i++)
                {
                    var buildingEntity = entities[i];
                    var processBuffer = trainingProcessBuffers[i];
                    // Only the head entry ticks; entries behind it wait until RemoveAt(0) moves
                    // them to the front.
                    if (processBuffer.Length > 0)
                    {
                        var firstUnitProcessData = processBuffer[0];
                        UpdateTrainingProcess(ref firstUnitProcessData);
                        processBuffer[0] = firstUnitProcessData;

                        var progress = progressArray[i];
                        UpdateProgress(buildingEntity, firstUnitProcessData, ref progress);
                        progressArray[i] = progress;
                        if (barReferenceNativeArray.Length > 0)
                            UpdateProgressBar(progress, barReferenceNativeArray[i]);

                        _gameStateArchetypesStorage.UpdateGameState(_changeEcb, GameStateUpdateTaskType.Progress);

                        // The entry stays at the head until its remaining time reaches zero or
                        // below.
                        if (firstUnitProcessData.TimeToTrainingEnd > 0)
                            continue;

                        var prefab = _prefabsMap[firstUnitProcessData.UnitId];
                        // Regular trainers are limited by army allowance and town halls by
                        // spreader count; e.g. limit 20, count 18 and allowancePrice 3 give 21 >
                        // 20, so the finished entry waits and is checked again next frame.
                        if (!hasTownHall)
                        {
                            var armyPrice = _priceBaseDataRO[prefab];
                            if (armyPrice.Value().allowancePrice + _armyUnitCount > _armyLimit)
                                continue;
                        }

                        if (hasTownHall)
                        {
                            var armyPrice = _priceBaseDataRO[prefab];
                            if (armyPrice.Value().spreaderPrice + _spreaderUnitCount > _spreaderLimit)
                                continue;
                        }

                        // Both counts grow on the job's field copies, so later limit checks in
                        // this run include units already spawned.
                        _armyUnitCount += _priceBaseDataRO[prefab].Value().allowancePrice;
                        _spreaderUnitCount += _priceBaseDataRO[prefab].Value().spreaderPrice;

                        _gameStateArchetypesStorage.UpdateGameState(_changeEcb, GameStateUpdateTaskType.Units);
                        _gameStateArchetypesStorage.UpdateGameState(_changeEcb, GameStateUpdateTaskType.Buildings);
                        _gameStateArchetypesStorage.UpdateGameState(_changeEcb, GameStateUpdateTaskType.Population);

                        var translation = translationArray[i].Value;
                        var unitTrainer = trainerArray[i];


                        // A NaN x marks a trainer with no rally point set.
                        var hasFlagPoint = !float.IsNaN(unitTrainer.FlagPoint.x);
                        if (hasFlagPoint)
                            ProcessFlagPoint(unitTrainer, buildingArray[i], openClosedSet, ref translation);


                        // The spawn position is the building's translation unless ProcessFlagPoint
                        // moved it to an edge the rally point can reach.
                        var entity = _spawnUtility.Spawn(Entity.Null, prefab, translation, quaternion.identity,
                            !hasFlagPoint, false, true, _changeEcb, ref random);

                        // Units with a rally point are forced to walk there and hold it in defend
                        // mode once they arrive.
                        if (hasFlagPoint)
                        {
                            _navigationUtility.ForceRequestDeferred(unitTrainer.FlagPoint, entity, _changeEcb);
                            _changeEcb.AddComponent(entity, new InForceMove());
                            _changeEcb.AddComponent(entity, InDefend.Null);
                            _changeEcb.AddComponent(entity,
                                new UnitFightState(UnitFightStates.InDefend | UnitFightStates.InForceMove));
                        }

                        _changeEcb.AddComponent(entity,
                            new Unit2dVoiceAudioTask(){type = Unit2dVoiceEventType.Done});

                        // The citizens held by the entry are consumed: ghosts and the training
                        // citizen are destroyed through the destroy ECB.
                        if (firstUnitProcessData.HasGhosts)
                        {
                            for (int ii = 0; ii < firstUnitProcessData.GhostsLength; ii++)
                                _destroyEcb.DestroyEntity(firstUnitProcessData.GetGhost(ii));
                        }

                        if (firstUnitProcessData.CitizenEntity != Entity.Null)
                            _destroyEcb.DestroyEntity(firstUnitProcessData.CitizenEntity);

                        // Dequeues the finished entry; once the buffer is empty,
                        // ClearTrainProcessJob removes it on a frame with no train command.
                        processBuffer.RemoveAt(0);
                    }
                }
            }

            /// <summary>
            /// Research shortens training by dividing the frame time by (1 − modifier); e.g.
            /// modifier 0.25 turns a 10-second train into 7.5 seconds, and the 0.001 floor caps the
            /// speedup at 1000× when the modifier reaches 1 or more.
            /// </summary>
            private void UpdateTrainingProcess(ref UnitTrainingProcess trainingProcess)
            {
                if (_trainingModify.ContainsKey(trainingProcess.UnitId))
                {
                    trainingProcess.TimeToTrainingEnd -=
                        _deltaTime / math.max(0.001f, 1 - _trainingModify[trainingProcess.UnitId]);
                    return;
                }

                trainingProcess.TimeToTrainingEnd -= _deltaTime;
            }

            private void UpdateProgress(Entity e, UnitTrainingProcess trainingProcess, ref Progress progress)
            {
                // A value of zero or less means this entry just started, since Progress is added
                // at zero, so the building's process visuals are switched on here.
                if (progress.Value <= 0)
                {
                    _buildingProcessVisualsUtility.Enable(e, _changeEcb, false);
                }

                // Fraction done; e.g. FullTime 10 and 4 seconds left give 0.6. It rises above 1
                // while a finished entry waits on a limit.
                progress.Value = (trainingProcess.FullTime - trainingProcess.TimeToTrainingEnd) /
                                 trainingProcess.FullTime;
            }

            /// <summary>
            /// Writes through the bar entity's BarFillPercent, which the job may write from any
            /// batch because of the NativeDisableParallelForRestriction.
            /// </summary>
            private void UpdateProgressBar(Progress progress, ProgressBarReference barReference)
            {
                var barEntity = barReference.Bar;
                var barFillPercentData = _barFillPercentData[barEntity];
                barFillPercentData.Value = progress.Value;
                _barFillPercentData[barEntity] = barFillPercentData;
            }

            /// <summary>
            /// Chooses where a unit spawns so it can reach the rally point. It uses the building
            /// edge closest to the rally point when the straight line to it is free; otherwise it
            /// uses an edge whose region has a region path to the rally point's region. If no edge
            /// exists, spawnPos stays at the building position.
            /// </summary>
            private void ProcessFlagPoint(UnitTrainer unitTrainer, BuildingBase buildingBase,
                OpenClosedSet openClosedSet, ref float3 spawnPos)
            {
                var flagPoint = unitTrainer.FlagPoint;
                var flagAreaId = _globalMap.GetAreaIdByPosition(flagPoint);
                var bounds = buildingBase.currentMapWorldBounds;

                var hasEdge = _globalMap.GetBuildingEdgePoints(bounds, out var edges, out var edgeRegions, out _,
                    flagAreaId);

                // Without any usable edge point the caller's position, the building's translation,
                // is kept.
                if (!math.any(hasEdge))
                    return;

                var flagRegionId = _globalMap.GetRegionIdByPosition(flagPoint);
                // Default is the first edge flagged in the bool4 mask, used when neither the
                // direct check nor any path search succeeds.
                spawnPos = edges.GetFirstByBoolMask(hasEdge).ToF3();
                var minCost = int.MaxValue;

                // Both corners of the building's map bounds are shifted by 0.25 before the closest
                // point to the rally point is taken.
                var closest = UtilityMethods.ClosestPointOnRect((float2)bounds.xy - 0.25f,
                    (float2)bounds.zw - 0.25f, flagPoint);
                // A clear straight line from the rally point to that closest point makes the
                // region search unnecessary.
                if (_globalMap.GridTraversalFree(flagPoint, closest))
                {
                    spawnPos = closest.ToF3();
                    return;
                }

                // Four edge slots match the bool4 mask; minCost is passed by ref through all four
                // searches, starting from int.MaxValue.
                for (var v = 0; v < 4; v++)
                {
                    openClosedSet.OpenSet.Clear();
                    openClosedSet.ClosedSet.Clear();
                    if (hasEdge[v])
                    {
                        var regionId = edgeRegions[v];
                        UtilityMethods.FindRegionsPath(ref minCost,
                            _globalMap.Regions,
                            _globalMap.Links,
                            openClosedSet.ClosedSet,
                            openClosedSet.OpenSet,
                            flagRegionId,
                            regionId,
                            out var pathFound);

                        // Each edge whose search reports pathFound overwrites spawnPos, so the last
                        // such edge in order wins.
                        if (pathFound) spawnPos = edges[v].ToF3();
                    }
                }
            }

            /// <summary>
            /// Pair of temporary A* containers passed together into the region path search.
            /// </summary>
            private struct OpenClosedSet
            {
                public NativeHeap<AStarTopLevelNode> OpenSet;
                public NativeParallelHashMap<int, AStarTopLevelNode> ClosedSet;
            }
        }

        /// <summary>
        /// Strips the training buffer, Progress and the process visuals from trainers whose queue
        /// is empty, returning them to the idle state.
        /// </summary>
        [BurstCompile]
        internal struct ClearTrainProcessJob : IJobEntityBatch
        {
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
            [ReadOnly] private BuildingProcessVisualsUtility _buildingProcessVisualsUtility;
            [ReadOnly] private EntityTypeHandle _entityTypeHandle;
            [ReadOnly] private ComponentTypeHandle<Progress> _progressHandle;
            [ReadOnly] private BufferTypeHandle<UnitTrainingProcess> _unitTrainingProcessHandle;
            [WriteOnly] private EntityCommandBuffer _changeEcb;

            public static JobHandle Schedule(JobContext context, JobHandle jobHandle)
            {
                // The query covers every entity with a training buffer, so trainers under
                // construction or disabled are cleared here too when empty.
                if (context.System._clearTrainerQuery.IsEmptyIgnoreFilter)
                    return jobHandle;

                var system = context.System;
                var job = new ClearTrainProcessJob
                {
                    _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _buildingProcessVisualsUtility = BuildingProcessVisualsUtility.Initialize(system),
                    _entityTypeHandle = system.GetEntityTypeHandle(),
                    _progressHandle = system.GetComponentTypeHandle<Progress>(true),
                    _unitTrainingProcessHandle = system.GetBufferTypeHandle<UnitTrainingProcess>(true),
                    _changeEcb = system.ChangeCommandBuffer
                };

                return job.Schedule(context.System._clearTrainerQuery, jobHandle);
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var entities = batchInChunk.GetNativeArray(_entityTypeHandle);
                var progressNativeArray = batchInChunk.GetNativeArray(_progressHandle);
                var trainingProcessBuffers = batchInChunk.GetBufferAccessor(_unitTrainingProcessHandle);

                for (var i = 0; i < entities.Length; i++)
                {
                    var processBuffer = trainingProcessBuffers[i];
                    if (processBuffer.Length == 0)
                    {
                        var e = entities[i];
                        // After removal the trainer no longer matches the processing, cancel or
                        // destroy queries until a new train command adds the buffer again.
                        _changeEcb.RemoveComponent<UnitTrainingProcess>(e);
                        _buildingProcessVisualsUtility.Disable(e, _changeEcb, false, false);
                        // Progress is only removed from chunks that carry it, since the query does
                        // not require it.
                        if (progressNativeArray.Length > 0)
                            _changeEcb.RemoveComponent<Progress>(e);

                        _gameStateArchetypesStorage.UpdateGameState(_changeEcb, GameStateUpdateTaskType.Progress);
                        _gameStateArchetypesStorage.UpdateGameState(_changeEcb, GameStateUpdateTaskType.Buildings);
                    }
                }
            }
        }
    }
}
