/*
 * Turns newly dead entities into corpses and runs their death timers. Each update first advances
 * every DeadInProgress timer and turns non-animated corpses toward a stored pose. ProcessDeadMan
 * then visits entities that carry Dead but neither DeadProcessed nor ExplodedInFly. Through the
 * change command buffer it queues the corpse animation, indicator cleanup, ghost-citizen
 * conversion, selection reset and removal from tower places. Dead units that stood on a tower free
 * their slot directly and push the tower's building-cache index into a shared index stack.
 * UpdateTowerPlaces runs after ProcessDeadMan, reads that stack and recounts each listed tower's
 * occupants.
 */
using System;
using Attributes;
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.SystemStateComponents;
using Systems.GameStateSystems;
using Utility;
using Utility.Jobs;
using Unity.Mathematics;
using Unity.Entities;
using Unity.Burst;
using Unity.Collections;
using Unity.Transforms;
using UI.HelpersStorage;
using Systems.IndicatorsSystems;
using Utility.EntityCommands;
using ScriptableObjectDefinitions;
using Utility.NativeContainers;
using static Utility.TowerPlacesUtility;
using Random = Unity.Mathematics.Random;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems
{
    public partial class DeadProcessor : SystemBaseSimulation
    {

        /// <summary>
        /// Entities carrying Dead but neither DeadProcessed nor ExplodedInFly. ProcessDeadMan runs
        /// over exactly this set, and adding DeadProcessed is what takes an entity out of it.
        /// </summary>
        private EntityQuery                  _query;
        /// <summary>
        /// Building-cache indexes of towers that lost a unit this update, filled by ProcessDeadMan
        /// and read by UpdateTowerPlaces. It is persistent and is cleared at the start of each
        /// update rather than reallocated.
        /// </summary>
        private NativeUniqIndexStack _towerIndexes;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation() {

            // The system waits for a running game and for session time, since ProcessDeadMan
            // stamps Dead components and animation start times with that time.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();

            _query = GetEntityQuery(
                new EntityQueryDesc
                {
                    All = new[] {ComponentType.ReadOnly<Dead>() },
                    None = new[] {ComponentType.ReadOnly<DeadProcessed>(),ComponentType.ReadOnly<ExplodedInFly>() }
                });

            // Union of the unprocessed-dead set and the DeadInProgress set. Updates therefore
            // continue while corpse timers are still running, even after every Dead entity has
            // been processed.
            var dp = GetEntityQuery(
                new EntityQueryDesc
                {
                    All = new[] {ComponentType.ReadOnly<Dead>() },
                    None = new[] {ComponentType.ReadOnly<DeadProcessed>(),ComponentType.ReadOnly<ExplodedInFly>() }
                },
                new EntityQueryDesc
                {
                    All = new[] { ComponentType.ReadOnly<DeadInProgress>() }
                });

            RequireForUpdate(dp);
            // Starting capacity only; OnUpdateSimulation grows it to fit the building cache.
            _towerIndexes = new NativeUniqIndexStack(100, Allocator.Persistent);
        }

        [ExcludeFromDocs]
        protected override void OnDestroy() {
            if (_towerIndexes.IsCreated) {
                _towerIndexes.Dispose();
            }
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            var buildingCache = GetSingleton<BuildingCacheSingleton>().Container; 
            
            _towerIndexes.Clear();
            // Every cache index must fit in the stack, so capacity is raised to the next power of
            // two at or above the cache capacity; for example, 130 becomes 256. It is never
            // shrunk.
            if(_towerIndexes.Capacity < buildingCache.Cache.Capacity)
            {
                _towerIndexes.Resize(math.ceilpow2(buildingCache.Cache.Capacity));
            }



            // One parallel writer feeds both jobs. Commands are sorted by entityInQueryIndex or
            // chunkIndex and take effect only when the buffer plays back, not inside these jobs.
            var changeBuffer = ChangeCommandBuffer.AsParallelWriter();
            var rotationData = GetComponentDataFromEntity<Rotation>();
            var deltaTime = Time.DeltaTime;
            // In undead missions, dead units get no corpse UI indicator (see ProcessIndicators).
            var isUndeadMission = GetSingleton<CurrentSettingsSingleton>().missionConfiguration.faction == MissionConfiguration.GameFaction.Undead;
            var globalSettings = GetSingleton<CurrentSettingsSingleton>().globalSettings.data;
            var genericDeathRotationSpeed = globalSettings.genericDeathRotationSpeed;
            
            Entities
                .ForEach((Entity e, int entityInQueryIndex,ref DeadInProgress deadInProgress) => {

                    // The timer is checked before it is decremented, so removal happens one update
                    // after timeLeft reaches zero or below. With timeLeft 0.05 and a delta of
                    // 0.033 it becomes 0.017, then -0.016, and the third update removes the
                    // component.
                    if (deadInProgress.timeLeft <= 0f) {
                        changeBuffer.RemoveComponent<DeadInProgress>(entityInQueryIndex, e);
                        return;
                    }

                    
                    // Animated deaths keep their rotation. Only static corpses turn toward
                    // targetRotation, by at most deltaTime times genericDeathRotationSpeed per
                    // update.
                    if (!deadInProgress.withAnimation) {
                        // Each iteration reads and writes only its own entity's Rotation, which is
                        // why the parallel-for restriction on rotationData is lifted.
                        var rotation = rotationData[e];
                        rotation.Value = rotation.Value.RotateTowards(deadInProgress.targetRotation, deltaTime * genericDeathRotationSpeed);
                        rotationData[e] = rotation;
                    }

                    deadInProgress.timeLeft -= deltaTime;

                }).WithNativeDisableParallelForRestriction(rotationData).ScheduleParallel();

            // Shared by ProcessDeadMan and UpdateTowerPlaces to reach tower place buffers and
            // their metadata.
            var towerPlacesUtility = PlacesRWMetadataRW.Initialize(this);
            
            // Scheduled after the timer pass. DeadInProgress components this job adds through the
            // buffer are only seen by that pass in a later update.
            Dependency = new ProcessDeadMan
                {
                    //General
                    ghostCitizenReferenceBufferHandleRO = GetBufferTypeHandle<GhostCitizenReference>(true),
                    delayedDestroyHandleRO              = GetComponentTypeHandle<DelayedDestroy>(true),
                    unitOnTowerHandleRO                 = GetComponentTypeHandle<UnitOnTower>(true),
                    unitBaseHandleRO                    = GetComponentTypeHandle<UnitBase>(true),
                    summonedHandleRO                    = GetComponentTypeHandle<Summoned>(true),
                    caravanHandleRO                     = GetComponentTypeHandle<Caravan>(true),
                    progressHandleRO                    = GetComponentTypeHandle<Progress>(true),
                    selectedHandleRO                    = GetComponentTypeHandle<Selected>(true),
                    enemyHandleRO                       = GetComponentTypeHandle<Enemy>(true),
                    deadHandleRO                        = GetComponentTypeHandle<Dead>(true),
                    entityHandleRO                      = GetEntityTypeHandle(),

                    cursedGroundSpreaderDataRO          = GetComponentDataFromEntity<CursedGroundSpreader>(true),
                    uniformCacheStateDataRO             = GetComponentDataFromEntity<BuildingCacheState>(true),
                    indicatorRefDataRO                  = GetComponentDataFromEntity<IndicatorReference>(true),
                    translationDataRO                   = GetComponentDataFromEntity<Translation>(true),
                    selectableDataRO                    = GetComponentDataFromEntity<Selectable>(true),
                    healthBaseDataRO                    = GetComponentDataFromEntity<HealthBase>(true),
                    homelessDataRO                      = GetComponentDataFromEntity<Homeless>(true),
                    diseaseDataRO                       = GetComponentDataFromEntity<Disease>(true),
                    hungryDataRO                        = GetComponentDataFromEntity<Hungry>(true),
                    coldDataRO                          = GetComponentDataFromEntity<Cold>(true),

                    towerPlacesUtility                  = towerPlacesUtility,
                    
                    layersUtility                       = LayersConstantsUtility.Init(),

                    towerIndexes                        = _towerIndexes.AsParallelPushWriter(),
                    gameStateArchetypesStorage          = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    prefabsMap                          = GetSingleton<PrefabsMapSingleton>().prefabsMap,

                    //Fields
                    changeBuffer                        = changeBuffer,
                    genericDeathTime                    = globalSettings.genericDeathTime,
                    isUndeadMission                     = isUndeadMission,
                    time                                = GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
                    random                              = GetSingleton<ThreadRandomSingleton>().Random

                }.ScheduleParallel(_query, Dependency);

            //Stage 2 - cleanup towerIndexes
            var _job1 = new UpdateTowerPlaces
                {
                    buildingCache        = buildingCache.Cache,
                    towerPlacesUtility   = towerPlacesUtility
                };
            // Runs after ProcessDeadMan, so it sees the slots that job cleared and every index it
            // pushed. Items are handed out in batches of 4.
            Dependency = _job1.ScheduleParallel(_towerIndexes.AsParallelReader(), 4, Dependency);   
            
        }

        
        /// <summary>
        /// Runs once per chunk of unprocessed dead entities and turns each into a corpse. Almost
        /// every change is queued on changeBuffer with the chunk index as sort key; the exception
        /// is the tower place buffer, which is written in place. Chunk-level flags decide which
        /// branches run for all entities in the chunk, and game-state refresh tasks are queued once
        /// per non-enemy chunk after the loop.
        /// </summary>
        [BurstCompile]
        internal struct ProcessDeadMan : IJobEntityBatch
        {
            
            [ReadOnly]
            public BufferTypeHandle<GhostCitizenReference> ghostCitizenReferenceBufferHandleRO;
            [ReadOnly]
            public ComponentTypeHandle<DelayedDestroy> delayedDestroyHandleRO;
            [ReadOnly]
            public ComponentTypeHandle<UnitOnTower> unitOnTowerHandleRO;
            [ReadOnly]
            public ComponentTypeHandle<UnitBase> unitBaseHandleRO;
            [ReadOnly]
            public ComponentTypeHandle<Caravan> caravanHandleRO;
            [ReadOnly]
            public ComponentTypeHandle<Summoned> summonedHandleRO;
            [ReadOnly]
            public ComponentTypeHandle<Progress> progressHandleRO;
            [ReadOnly]
            public ComponentTypeHandle<Selected> selectedHandleRO;
            [ReadOnly]
            public ComponentTypeHandle<Enemy> enemyHandleRO;
            [ReadOnly]
            public ComponentTypeHandle<Dead> deadHandleRO;
            [ReadOnly]
            public EntityTypeHandle entityHandleRO;
            [ReadOnly]
            public ComponentDataFromEntity<CursedGroundSpreader> cursedGroundSpreaderDataRO;
            [ReadOnly]
            public ComponentDataFromEntity<BuildingCacheState> uniformCacheStateDataRO;
            [ReadOnly]
            public ComponentDataFromEntity<IndicatorReference> indicatorRefDataRO;
            [ReadOnly]
            public ComponentDataFromEntity<Translation> translationDataRO;
            [ReadOnly]
            public ComponentDataFromEntity<Selectable> selectableDataRO;
            [ReadOnly]
            public ComponentDataFromEntity<HealthBase> healthBaseDataRO;
            [ReadOnly]
            public ComponentDataFromEntity<Homeless> homelessDataRO;
            [ReadOnly]
            public ComponentDataFromEntity<Disease> diseaseDataRO;
            [ReadOnly]
            public ComponentDataFromEntity<Hungry> hungryDataRO;
            [ReadOnly]
            public ComponentDataFromEntity<Cold> coldDataRO;
            
            /// <summary>
            /// Gives writable access to tower place buffers. Execute clears a dead unit's slot
            /// through it directly, not through changeBuffer.
            /// </summary>
            public PlacesRWMetadataRW towerPlacesUtility;
            public LayersConstantsUtility layersUtility;
            /// <summary>
            /// Collects the building-cache indexes of towers whose places changed, for
            /// UpdateTowerPlaces.
            /// </summary>
            [WriteOnly]
            public NativeUniqIndexStack.ParallelPushWriter towerIndexes;
            [ReadOnly]
            public GameStateArchetypesStorage gameStateArchetypesStorage;
            [ReadOnly]
            public NativeParallelHashMap<int, Entity> prefabsMap;

            public EntityCommandBuffer.ParallelWriter changeBuffer;
            /// <summary>
            /// Per-thread random source. Execute takes a reference to it, so corpse rotations and
            /// ghost offsets advance the same state.
            /// </summary>
            public ThreadRandom random;

            /// <summary>
            /// Timer given to corpses that play no death animation.
            /// </summary>
            public float  genericDeathTime;
            public bool   isUndeadMission;
            /// <summary>
            /// Session elapsed time, stamped into new Dead components and animation start times.
            /// </summary>
            public float  time;
            

            public void Execute(ArchetypeChunk chunk, int chunkIndex) {

                    ref var _random = ref random.GetRandomRef();

                    // Component presence is uniform within a chunk, so these flags are read once
                    // and apply to every entity in the loop.
                    var hasGhostReference     = chunk.Has(ghostCitizenReferenceBufferHandleRO);
                    var hasDelayedDestroy     = chunk.Has(delayedDestroyHandleRO);
                    var hasProgress           = chunk.Has(progressHandleRO);
                    var hasSelected           = chunk.Has(selectedHandleRO);
                    var hasSummoned           = chunk.Has(summonedHandleRO);
                    var hasCaravan            = chunk.Has(caravanHandleRO);
                    var hasUnitOnTower        = chunk.Has(unitOnTowerHandleRO);
                    var isEnemy               = chunk.Has(enemyHandleRO);

                    // The ghost, tower and delayed-destroy arrays are indexed only when their
                    // matching flag is set.
                    var ghostReferenceArray   = chunk.GetBufferAccessor(ghostCitizenReferenceBufferHandleRO);
                    var unitOnTowerArray      = chunk.GetNativeArray(unitOnTowerHandleRO);
                    var citizenDataArray      = chunk.GetNativeArray(unitBaseHandleRO);
                    var entityArray           = chunk.GetNativeArray(entityHandleRO);
                    var deadArray             = chunk.GetNativeArray(deadHandleRO);
                    var delayedDestroyArray   = chunk.GetNativeArray(delayedDestroyHandleRO);

                    var commandsParallelCommands = new CommandBufferParallelCommands(changeBuffer, chunkIndex, Entity.Null);

                    for (var a = 0; a < entityArray.Length; a++) {

                        var entity = entityArray[a];

                        // Queues a friendly-layer switch with false for the dead entity before any
                        // other step.
                        LayerSwitchRequest.SwitchFriendlyLayer(changeBuffer, chunkIndex, entity, false, layersUtility);

                        //Stage 0 - delete main
                        SetDeadProcessed(entity, chunkIndex);
                        // The corpse indicator is skipped for enemies, summoned units, caravans,
                        // every unit in an undead mission, and chunks with DelayedDestroy.
                        ProcessIndicators(entity, chunkIndex, isEnemy, (hasSummoned || hasCaravan) || isUndeadMission, hasDelayedDestroy, commandsParallelCommands);
                        // alternateDead selects the alternate death length when the unit's
                        // HealthBase defines one.
                        SetCorpseAnimations(entity, entity, chunkIndex, ref _random, deadArray[a].alternateDead);

                        if (hasGhostReference) {

                            // A ghostCorpseModel of 0 or less means no corpse prefab. ghostCorpse
                            // is then Entity.Null, which has no HealthBase, so each ghost falls
                            // back to the static corpse pose.
                            var ghostCorpse = citizenDataArray[a].value.Value.ghostCorpseModel > 0
                                ? prefabsMap[citizenDataArray[a].value.Value.ghostCorpseModel]
                                : Entity.Null;
                            
                            var targetGhosts = ghostReferenceArray[a];
                            var targetPosition = translationDataRO[entity].Value;
                            // Ghosts are placed at ground level around the dead citizen.
                            targetPosition.y = 0f;

                            for (var ghostIndex = 0; ghostIndex < targetGhosts.Length; ghostIndex++) {

                                var ghost = targetGhosts[ghostIndex].ghost;

                                if (citizenDataArray[a].value.Value.ghostCorpseModel > 0) {
                                    changeBuffer
                                        .AddComponent(chunkIndex,
                                            ghost,
                                            new ViewSwitchRequest(citizenDataArray[a].value.Value.ghostCorpseModel,
                                                true));
                                }
                                // DeadProcessed is added alongside Dead in the same playback, so
                                // the ghost never enters _query and is not converted a second
                                // time.
                                SetDeadProcessed(ghost, chunkIndex);
                                // Unlike the dead unit itself, the ghost's corpse-indicator rule
                                // does not include isUndeadMission.
                                ProcessIndicators(ghost, chunkIndex, isEnemy, hasSummoned || hasCaravan, hasDelayedDestroy, commandsParallelCommands);
                                // Animation lengths are read from the corpse prefab, not from the
                                // ghost, and alternateDeath stays false.
                                SetCorpseAnimations(ghost, ghostCorpse, chunkIndex, ref _random);
                            
                                changeBuffer.AddComponent(chunkIndex, ghost, new Dead(time));
                                changeBuffer.RemoveComponent<GhostCitizen>(chunkIndex, ghost);
                                // Each ghost lands at a random offset of up to 2.5 in each of two
                                // directions from the ground position, drawn from the shared
                                // random state.
                                changeBuffer.SetComponent(chunkIndex, ghost,
                                    new Translation {Value = targetPosition + _random.NextFloat2(-2.5f, 2.5f).ToF3()});

                                if (hasDelayedDestroy) {
                                    // The ghost inherits the dead entity's DelayedDestroy value.
                                    changeBuffer.AddComponent(chunkIndex, ghost, delayedDestroyArray[a]);
                                }
                            }

                            // The buffer is removed only after all ghosts are handled; the loop
                            // above reads the chunk's copy, which playback does not touch until
                            // later.
                            changeBuffer.RemoveComponent<GhostCitizenReference>(chunkIndex, entity);    
                        }

                        if (hasSelected) {
                            changeBuffer.RemoveComponent<Selected>(chunkIndex, entity);
                            // The selection visual lives on a separate entity, whose state is
                            // reset to 0.
                            var selectableEntity = selectableDataRO[entity].selectionEntity;
                            changeBuffer.SetComponent(chunkIndex, selectableEntity, new SelectableState {State = 0});
                        }
                        
                        if (hasProgress)
                            changeBuffer.RemoveComponent<Progress>(chunkIndex, entity);

                        if (hasUnitOnTower) {
                            changeBuffer.RemoveComponent<UnitOnTower>(chunkIndex, entity);
    
                            var cit = unitOnTowerArray[a];
                            // The owning building's cache index is pushed so UpdateTowerPlaces
                            // recounts that tower.
                            var buildingEntity = towerPlacesUtility.GetTowerReference(cit.PlacesHolder).Value;
                        
                            towerIndexes.TryPush(uniformCacheStateDataRO[buildingEntity].CacheIndex);

                            // The slot is cleared in place rather than through changeBuffer, so
                            // UpdateTowerPlaces in the same update already counts it as empty.
                            var placesBuffer = towerPlacesUtility.GetWritablePlacesBuffer(buildingEntity);
                            var placeElement = placesBuffer[cit.PositionIndex];
                            placeElement.Unit = Entity.Null;
                            placesBuffer[cit.PositionIndex] = placeElement;

                            // A unit that stood on a tower is dropped to y = 0 at the spot where
                            // it died.
                            var pos = translationDataRO[entity].Value;
                            pos.y = 0;
                            changeBuffer.SetComponent(chunkIndex, entity, new Translation{ Value = pos});

                        }

                    }

                    // Enemy chunks queue no game-state refresh. Other chunks always refresh
                    // buildings and population, and refresh units only when a selected unit died.
                    if (isEnemy) return;
                    if (hasSelected)
                        gameStateArchetypesStorage.UpdateGameState(chunkIndex, changeBuffer, GameStateUpdateTaskType.Units);
                    
                    gameStateArchetypesStorage.UpdateGameState(chunkIndex, changeBuffer, GameStateUpdateTaskType.Buildings);
                    gameStateArchetypesStorage.UpdateGameState(chunkIndex, changeBuffer, GameStateUpdateTaskType.Population);
                }

            /// <summary>
            /// Queues the corpse indicator for eligible deaths, then removes each status indicator
            /// the target still carries. It uses per-entity lookups, so it serves ghosts outside
            /// the chunk as well. Disease and Homeless remove both a UI and a world indicator, and
            /// the disease UI indicator is identified by its effect index. Hungry, Cold and
            /// UndeadSpreader remove only UI indicators.
            /// </summary>
            private void ProcessIndicators(Entity target, int chunkIndex, bool isEnemy, bool ignoreCorpseIndicator, bool isDelayedDestroy, CommandBufferParallelCommands commandBufferParallelCommands) {
                if (!isEnemy && !ignoreCorpseIndicator && !isDelayedDestroy) {
                    IndicatorsUtility.AddUiIndicator(commandBufferParallelCommands, UIIndicatorType.Corpses, target);
                }
                if (indicatorRefDataRO.HasComponent(target)) {
                    changeBuffer.RemoveComponent<IndicatorReference>(chunkIndex, target);
                }
                if (hungryDataRO.HasComponent(target)) {
                    IndicatorsUtility.RemoveUiIndicator(commandBufferParallelCommands, UIIndicatorType.Hungry, target);
                }
                if (coldDataRO.HasComponent(target)) {
                    IndicatorsUtility.RemoveUiIndicator(commandBufferParallelCommands, UIIndicatorType.Cold, target);
                }
                if (cursedGroundSpreaderDataRO.HasComponent(target)) {
                    IndicatorsUtility.RemoveUiIndicator(commandBufferParallelCommands, UIIndicatorType.UndeadSpreader, target);
                }
                if (diseaseDataRO.HasComponent(target)) {
                    var effectIndex = diseaseDataRO[target].Index;
                    IndicatorsUtility.RemoveUiIndicator(commandBufferParallelCommands, UIIndicatorType.Disease, target, effectIndex);
                    IndicatorsUtility.RemoveIndicator(commandBufferParallelCommands, EnumsStorage.IndicatorType.Disease, target);
                }
                if (homelessDataRO.HasComponent(target)) {
                    IndicatorsUtility.RemoveUiIndicator(commandBufferParallelCommands, UIIndicatorType.Homeless, target);
                    IndicatorsUtility.RemoveIndicator(commandBufferParallelCommands, EnumsStorage.IndicatorType.Homeless, target);
                }
            }

            /// <summary>
            /// Marks the target so _query excludes it once the buffer plays back.
            /// </summary>
            private void SetDeadProcessed(Entity target, int chunkIndex) {
                changeBuffer.AddComponent(chunkIndex, target, new DeadProcessed());
            }

            /// <summary>
            /// Chooses one of three corpse setups from checkEntity's HealthBase, where
            /// deathAnimationLength.y is the alternate length and .x the normal one, and applies it
            /// to target. Example: alternateDeath true with y 0 and x 1.2 skips the first branch
            /// and plays Death for 1.2 seconds. No HealthBase, or both lengths at 0, gives the
            /// static pose with genericDeathTime.
            /// </summary>
            private void SetCorpseAnimations(Entity target, Entity checkEntity, int chunkIndex, ref Random random, bool alternateDeath = false) {
                if (alternateDeath && healthBaseDataRO.HasComponent(checkEntity) && healthBaseDataRO[checkEntity].value.Value.deathAnimationLength.y > 0f) {
                    changeBuffer.SetComponent(chunkIndex, target, new MmAnimationPropertyType {Value = (int)EnumsStorage.AnimationType.Death_static});
                    changeBuffer.SetComponent(chunkIndex, target, new MmAnimationPropertyTime {Value = time});
                    changeBuffer.SetComponent(chunkIndex, target, new MmAnimationPropertyLoop {Value = 0});
                    // targetRotation has no effect here, because withAnimation true makes the
                    // timer pass skip rotation.
                    changeBuffer.AddComponent(chunkIndex, target, new DeadInProgress {
                        targetRotation = quaternion.identity,
                        withAnimation = true,
                        timeLeft = healthBaseDataRO[checkEntity].value.Value.deathAnimationLength.y
                    });
                } else if (healthBaseDataRO.HasComponent(checkEntity) && healthBaseDataRO[checkEntity].value.Value.deathAnimationLength.x > 0f)
                {
                    changeBuffer.SetComponent(chunkIndex, target, new MmAnimationPropertyType {Value = (int)EnumsStorage.AnimationType.Death});
                    changeBuffer.SetComponent(chunkIndex, target, new MmAnimationPropertyTime {Value = time});
                    changeBuffer.SetComponent(chunkIndex, target, new MmAnimationPropertyLoop {Value = 0});
                    changeBuffer.AddComponent(chunkIndex, target, new DeadInProgress {
                        targetRotation = quaternion.identity,
                        withAnimation = true,
                        timeLeft = healthBaseDataRO[checkEntity].value.Value.deathAnimationLength.x
                    });
                }
                else {
                    // No animation length is defined. The corpse is posed statically and turned by
                    // the timer pass toward Euler angles of 90 degrees, a random 0 to 360 degrees,
                    // and 0 degrees.
                    changeBuffer.SetComponent(chunkIndex, target, new MmAnimationPropertyType {Value = (int)EnumsStorage.AnimationType.Static});
                    changeBuffer.AddComponent(chunkIndex, target, new DeadInProgress {
                        targetRotation = quaternion.Euler(math.radians(new float3(90, random.NextFloat(0, 360f), 0))),
                        withAnimation = false,
                        timeLeft = genericDeathTime
                    });
                }
            }

        }

        /// <summary>
        /// Recounts the occupants of each tower whose cache index ProcessDeadMan pushed, once per
        /// index in the stack.
        /// </summary>
        [BurstCompile]
        private struct UpdateTowerPlaces : IJobParallelForStack<int> {
            
            [ReadOnly]
            public NativeIndexedList<Entity>             buildingCache;
            public           PlacesRWMetadataRW              towerPlacesUtility;
            
            /// <summary>
            /// cacheIndex is the building-cache index taken from the stack; itemIndex and jobIndex
            /// are not used.
            /// </summary>
            public void Execute(int jobIndex, int itemIndex, int cacheIndex) {
                var entity = buildingCache[cacheIndex];
                var metadata = towerPlacesUtility.GetPlacesMetadata(entity);
                var unitCount = 0;
                var buffer = towerPlacesUtility.GetWritablePlacesBuffer(entity);

                // Occupancy is recounted from the non-null slots rather than decremented, so
                // several deaths on one tower in the same update still give the right count.
                for (var i = 0; i < buffer.Length; i++) {
                    if (buffer[i].Unit != Entity.Null) {
                        unitCount++;
                    }
                }
                
                metadata.UnitOnTowerCount = unitCount;
                // When the metadata reports the tower as empty, its unit size resets to Non and
                // all of its place slots are cleared.
                if (metadata.IsEmpty) {
                    metadata.UnitTowerSize = EnumsStorage.UnitTowerSize.Non;
                    buffer.Clear();
                }
                towerPlacesUtility.SetPlacesMetadata(entity, metadata);

            }
        }

    }
    
}
