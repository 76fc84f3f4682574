/*
 * Spawns enemy units each simulation update from two kinds of spawner entities: timed spawners
 * that fire on a schedule, and trigger spawners on caravans, buildings or environment objects.
 * Trigger spawners fire on a recorded damage point, on a player unit within range, or when a
 * DeadlyCold disaster has ended. OnUpdateSimulation refreshes the navigation helper, then
 * schedules one Burst IJobEntityBatch per kind, timed first, each chained on Dependency. Both jobs
 * place units around the spawner and record all changes through shared command buffer writers.
 * Both also count spawn rounds against an optional limit that ends the spawner.
 */
using Components;
using Components.RawComponents;
using Utility;
using Unity.Burst;
using Unity.Entities;
using Unity.Transforms;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Attributes;
using Components.RawComponents.FightComponents;
using Systems.GameStateSystems;
using Utility.NativeContainers;
using ScriptableObjectDefinitions;
using Unity.Mathematics;
using SharedContainerSingletons = Components.SharedContainerSingletons;
using SingletonComponents = Components.SingletonComponents;

namespace Systems
{
    [UpdateBefore(typeof(TransformSystemGroup))]
    public class EnemiesSpawnerSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Trigger spawners; the query also requires one of Caravan, BuildingBase or
        /// EnvironmentPrefab, and GetSpawnerBounds uses these to decide how the spawner's footprint
        /// is measured.
        /// </summary>
        private EntityQuery _enemyTriggerSpawnersQuery;
        /// <summary>
        /// Timed spawners, which only need the spawner component and a Translation.
        /// </summary>
        private EntityQuery _enemySpawnersQuery;

        /// <summary>
        /// Created once in OnCreateSimulation, refreshed at the start of every update and then
        /// copied by value into both jobs, which use it for deferred path requests.
        /// </summary>
        private Navigation        _navigationUtility;
        /// <summary>
        /// Persistent copy of Constants.Rotations that Burst jobs can read; GetSpawnerBounds
        /// compares an environment object's rotation against its first four entries.
        /// </summary>
        private NativeArray<quaternion> _rotations;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // The system is skipped until the session time, game-running and prefab-map singletons
            // all exist, since the schedulers read them without checks.
            RequireSingletonForUpdate<SingletonComponents.CurrentSessionTimeSingleton>();
            RequireSingletonForUpdate<SingletonComponents.GameRunningSingleton>();
            RequireSingletonForUpdate<SingletonComponents.PrefabsMapSingleton>();
            
            // An entity matches only with the trigger spawner, a Translation and at least one of
            // the three Any types; a trigger spawner with none of them is never processed.
            var enemyTriggerSpawnersQueryDesc = new EntityQueryDesc
            {
                All = new [] {ComponentType.ReadWrite<EnemyTriggerSpawner>(), ComponentType.ReadOnly<Translation>()},
                Any = new [] {ComponentType.ReadOnly<Caravan>(), ComponentType.ReadOnly<BuildingBase>(), ComponentType.ReadOnly<EnvironmentPrefab>()}
            };
            
            // Timed spawners take their placement from their own Translation, or from BuildingBase
            // when the chunk has one.
            var enemySpawnersQueryDesc = new EntityQueryDesc
            {
                All = new [] {ComponentType.ReadWrite<EnemySpawner>(), ComponentType.ReadOnly<Translation>()}
            };
            
            _enemyTriggerSpawnersQuery = GetEntityQuery(enemyTriggerSpawnersQueryDesc);
            _enemySpawnersQuery        = GetEntityQuery(enemySpawnersQueryDesc);

            // Passing both descriptions builds one query matching entities of either kind, so the
            // system runs while at least one spawner of any kind exists; the per-kind emptiness
            // checks then skip whichever job has no work.
            RequireForUpdate(GetEntityQuery(new[] {enemyTriggerSpawnersQueryDesc, enemySpawnersQueryDesc}));

            // Built once and kept for the system's lifetime; Update must be called before each
            // scheduling so the copy given to the jobs is current.
            _navigationUtility = Navigation.Initialize(this);
            
            // Persistent allocation because the array outlives every frame and is handed to each
            // trigger job; OnDestroy releases it.
            _rotations = new NativeArray<quaternion>(Constants.Rotations, Allocator.Persistent);
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            // The IsCreated guard means disposal only happens for an array that was actually
            // allocated.
            if (_rotations.IsCreated)
            {
                _rotations.Dispose();
            }
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // Refreshed first so both jobs receive a navigation helper prepared for this update.
            _navigationUtility.Update(this);

            // Both jobs write into the same two buffers; parallel writer commands are ordered by
            // the batch index each job passes as sort key, so playback order does not depend on
            // thread timing.
            var changeBufferParallel  = ChangeCommandBuffer.AsParallelWriter();
            var destroyBufferParallel = DestroyCommandBuffer.AsParallelWriter();
            
            // The same ThreadRandom value is copied into both jobs, and each Execute takes a
            // reference to its generator through GetRandomRef.
            var random = GetSingleton<ThreadRandomSingleton>().Random;
            
            // Timed spawners go first; each Process method replaces Dependency with its new
            // handle, so the trigger job is scheduled to run after the timed job.
            ProcessEnemySpawners(changeBufferParallel, destroyBufferParallel, random);
            ProcessEnemyTriggerSpawners(changeBufferParallel, destroyBufferParallel, random);
        }

        private void ProcessEnemyTriggerSpawners(EntityCommandBuffer.ParallelWriter changeBufferParallel, EntityCommandBuffer.ParallelWriter destroyBufferParallel, ThreadRandom random)
        {
            // Checking emptiness before scheduling avoids reading singletons and building a job
            // when no trigger spawner exists.
            if (_enemyTriggerSpawnersQuery.IsEmptyIgnoreFilter)
            {
                return;
            }

            // The system's persistent rotations array is passed in; the job only reads it.
            Dependency = EnemyTriggerSpawnerJob.ScheduleParallel(this, _enemyTriggerSpawnersQuery, Dependency, changeBufferParallel, destroyBufferParallel, _navigationUtility, _rotations, random);
        }

        private void ProcessEnemySpawners(EntityCommandBuffer.ParallelWriter changeBufferParallel, EntityCommandBuffer.ParallelWriter destroyBufferParallel, ThreadRandom random)
        {
            // Same early exit for timed spawners, ignoring any query filter.
            if (_enemySpawnersQuery.IsEmptyIgnoreFilter)
            {
                return;
            }

            // The returned handle becomes the new Dependency that the trigger job then waits on.
            Dependency = EnemySpawnerJob.ScheduleParallel(this, _enemySpawnersQuery, Dependency, changeBufferParallel, destroyBufferParallel, _navigationUtility, random);
        }

        #region IJobEntityBatch

        /// <summary>
        /// Timed spawners: each waits for its start offset and its next spawn time, then spawns
        /// every entry of its spawnBatch, moves nextSpawnTime on by one interval and counts the
        /// round toward its limit.
        /// </summary>
        [BurstCompile]
        internal struct EnemySpawnerJob : IJobEntityBatch
        {
            /// <summary>
            /// The only chunk component the job writes; Execute copies each spawner out, mutates it
            /// through ref and stores it back.
            /// </summary>
            private ComponentTypeHandle<EnemySpawner> _enemySpawnerHandleRW;
            /// <summary>
            /// Used to pass each spawner's own entity to ProcessSpawnLimits for destroying or
            /// component removal.
            /// </summary>
            [ReadOnly] private EntityTypeHandle _entityTypeHandleRO;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;
            /// <summary>
            /// Only used to test whether a chunk holds building spawners and to read their
            /// footprint rectangles.
            /// </summary>
            [ReadOnly] private ComponentTypeHandle<BuildingBase> _buildingBaseHandleRO;
            /// <summary>
            /// Tested on the prefab entity, and the result is handed to the spawn utility for each
            /// unit.
            /// </summary>
            [ReadOnly] private ComponentDataFromEntity<Components.RawComponents.Summoned> _summonedDataRO;
            /// <summary>
            /// Holds the prefab's max health, read when a spawn entry asks for reduced starting
            /// health.
            /// </summary>
            [ReadOnly] private ComponentDataFromEntity<HealthBase> _healthBaseDataRO;
            /// <summary>
            /// Passed to the waves target utility to resolve a target point.
            /// </summary>
            [ReadOnly] private ComponentDataFromEntity<Translation> _translationDataRO;
            /// <summary>
            /// Prefabs carrying EnemyCitizen take a short path that only sets position and
            /// rotation.
            /// </summary>
            [ReadOnly] private ComponentDataFromEntity<EnemyCitizen> _enemyCitizenDataRO;
            /// <summary>
            /// Maps integer keys from spawn data to prefab entities; every prefabReference and
            /// every positive optionalSpawnEffect is looked up here.
            /// </summary>
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
            [ReadOnly] private UnitSpawnUtility.JobThread _unitSpawnUtility;
            /// <summary>
            /// Used to queue a Buildings game state update after a spawner loses its component.
            /// </summary>
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
            /// <summary>
            /// Copied from the default settings; when true, units spawned below full health also
            /// get the Damaged tag.
            /// </summary>
            [ReadOnly] private bool _showDamagedAlways;
            /// <summary>
            /// Friendly-side map, read only to move a spawn point to the first free position it
            /// reports.
            /// </summary>
            [ReadOnly] private GlobalMap _globalMap;
            /// <summary>
            /// Receives every creation and component command; the batch index is passed as sort
            /// key.
            /// </summary>
            private EntityCommandBuffer.ParallelWriter _changeBuffer;
            /// <summary>
            /// Only used to destroy spent spawners that ask for it.
            /// </summary>
            private EntityCommandBuffer.ParallelWriter _destroyBuffer;
            private Navigation _navigationUtility;
            /// <summary>
            /// Half the playable map edge in world units; spawn positions are clamped to plus or
            /// minus this value, less a per-unit margin.
            /// </summary>
            private float _halfPlayableWorldSize;
            /// <summary>
            /// Session time captured at scheduling, so every spawner in one run compares against
            /// the same value.
            /// </summary>
            private float _elapsedTime;
            /// <summary>
            /// Built per scheduling and used to pick the point that waves-bound units move to.
            /// </summary>
            private WavesTargetUtility _wavesTargetUtility;
            /// <summary>
            /// Copied per job; Execute works on the generator obtained from it by reference.
            /// </summary>
            private ThreadRandom _random;

            /// <summary>
            /// Runs on the main thread: reads singletons and settings, builds lookups and handles,
            /// and schedules the job after any pending access to the friendly map.
            /// </summary>
            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, JobHandle dependency,
                EntityCommandBuffer.ParallelWriter changeBuffer, EntityCommandBuffer.ParallelWriter destroyBuffer, Navigation navigationUtility, ThreadRandom random)
            {
                var prefabsMap     = system.GetSingleton<SingletonComponents.PrefabsMapSingleton>().prefabsMap;
                var currentSettings = system.GetSingleton<SingletonComponents.CurrentSettingsSingleton>();
                // With playableMapSize 100 and cellSize 2 this is 100 / 2 * 2 = 100, so spawns
                // stay within -100 to 100 on each axis before the margin.
                var halfPlayableWorldSize = currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.playableMapSize / 2f * currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize;
                
                var globalMap = SharedNativeContainersUtility.GetContainer<GlobalMap, SharedContainerSingletons.GlobalMapFriendlySingleton>(system);
                
                // The job waits on the handle returned for the friendly map container, and
                // afterwards its own handle is passed back through AddReadDependency, so other
                // users of that container are ordered against this read.
                dependency = SharedNativeContainersUtility.GetReadDependency<SharedContainerSingletons.GlobalMapFriendlySingleton>(system, dependency);
                
                var job = new EnemySpawnerJob
                {
                    _enemySpawnerHandleRW      = system.GetComponentTypeHandle<EnemySpawner>(),
                    _entityTypeHandleRO        = system.GetEntityTypeHandle(),
                    _translationHandleRO       = system.GetComponentTypeHandle<Translation>(true),
                    _buildingBaseHandleRO      = system.GetComponentTypeHandle<BuildingBase>(true),
                    _summonedDataRO            = system.GetComponentDataFromEntity<Components.RawComponents.Summoned>(true),
                    _healthBaseDataRO          = system.GetComponentDataFromEntity<HealthBase>(true),
                    _translationDataRO         = system.GetComponentDataFromEntity<Translation>(true),
                    _enemyCitizenDataRO        = system.GetComponentDataFromEntity<EnemyCitizen>(true),
                    _prefabsMap                = prefabsMap,
                    _unitSpawnUtility          = UnitSpawnUtility.JobThread.Init(system, prefabsMap, currentSettings),
                    _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _showDamagedAlways         = system.GetSingleton<SingletonComponents.DefaultSettingsSingleton>().сommonConfiguration.currentMainSettings.data.alwaysEnableDamagedBars,
                    _globalMap                 = globalMap,
                    _changeBuffer              = changeBuffer,
                    _destroyBuffer             = destroyBuffer,
                    _navigationUtility         = navigationUtility,
                    _halfPlayableWorldSize     = halfPlayableWorldSize,
                    _elapsedTime               = system.GetSingleton<SingletonComponents.CurrentSessionTimeSingleton>().elapsedTime,
                    _wavesTargetUtility        = WavesTargetUtility.Initialize(system),
                    _random                    = random
                };

                // Scheduled in parallel over the query's chunks; each batch gets its own Execute
                // call and batch index.
                dependency = job.ScheduleParallel(query, dependency);
                SharedNativeContainersUtility.AddReadDependency<SharedContainerSingletons.GlobalMapFriendlySingleton>(system, dependency);
                return dependency;
            }
            
            /// <summary>
            /// Processes one batch: reads the chunk arrays once, then handles each spawner in
            /// order.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                // Has is per chunk, so every entity in the batch shares one answer; the building
                // array is indexed only when it is true.
                var isBuilding = batchInChunk.Has(_buildingBaseHandleRO);
                // Taken by reference so every draw in this batch advances the same generator
                // state.
                ref var random = ref _random.GetRandomRef();
                
                var entities           = batchInChunk.GetNativeArray(_entityTypeHandleRO);
                var enemySpawners      = batchInChunk.GetNativeArray(_enemySpawnerHandleRW);
                var translations       = batchInChunk.GetNativeArray(_translationHandleRO);
                var buildingsBasesArray = batchInChunk.GetNativeArray(_buildingBaseHandleRO);

                for (var i = 0; i < batchInChunk.Count; ++i)
                {
                    var enemySpawner = enemySpawners[i];
                    // A default BuildingBase is passed for non-building chunks; ProcessSpawn
                    // ignores it because isBuilding is false.
                    ProcessSpawner(ref enemySpawner, ref random, entities[i], translations[i], batchIndex, isBuilding, isBuilding ? buildingsBasesArray[i] : new BuildingBase());
                    // Written back since the copy was mutated through ref and the chunk array
                    // holds its own value.
                    enemySpawners[i] = enemySpawner;
                }
            }
            
            private void ProcessSpawner(ref EnemySpawner enemySpawner, ref Random random, Entity spawnerEntity, Translation translation, int batchIndex, bool isBuilding, BuildingBase buildingBase)
            {
                // Referenced into the blob so spawn settings are read without copying them.
                ref var baseData = ref enemySpawner.data.Value;

                // Nothing happens before the spawner's start offset, whatever nextSpawnTime holds.
                if (baseData.spawnTimeOffset > _elapsedTime)
                {
                    return;
                }
                
                // A round fires once elapsed time reaches nextSpawnTime; otherwise the spawner
                // waits.
                if (enemySpawner.nextSpawnTime > _elapsedTime)
                {
                    return;
                }

                // Limits are counted once per round, however many units the round produced.
                ProcessSpawn(ref baseData, ref enemySpawner, ref random, translation, batchIndex, isBuilding, buildingBase);
                ProcessSpawnLimits(ref baseData, ref enemySpawner, batchIndex, spawnerEntity);
            }

            private void ProcessSpawn(ref EnemySpawnerData baseData, ref EnemySpawner enemySpawner, ref Random random, Translation translation, int batchIndex, bool isBuilding, BuildingBase buildingBase)
            {
                // The schedule moves by exactly one interval per round, not from the current time;
                // with nextSpawnTime 0, interval 5 and elapsed time 12, this update and the next
                // two each fire, moving it to 5, 10 and then 15.
                enemySpawner.nextSpawnTime += baseData.spawnTimeInterval;
                
                // Each spawnBatch entry is an independent group with its own prefab, count range,
                // offset, health share and effect.
                for (var i = 0; i < baseData.spawnBatch.Length; ++i)
                {
                    var spawnData            = baseData.spawnBatch[i];
                    var spawnEntityPrefab    = _prefabsMap[spawnData.prefabReference];
                    // Read from the prefab rather than the spawned instance, which only exists as
                    // a buffered command.
                    var hasSummonedComponent = _summonedDataRO.HasComponent(spawnEntityPrefab);
                    
                    // NextInt excludes its upper bound, so a countRange of (2, 5) yields 2, 3 or 4
                    // units, while an equal pair such as (3, 3) yields exactly 3.
                    var countToSpawn         = random.NextInt(spawnData.countRange.x, spawnData.countRange.y);
                    
                    for (var j = 0; j < countToSpawn; ++j)
                    {
                        // Random turn about the vertical axis only.
                        var rotation   = quaternion.Euler(0, random.NextFloat(0, 360), 0, math.RotationOrder.ZXY);
                        // A per-unit margin of 0.7 plus a random value in [-0.2, 0.2) per
                        // component, so between 0.5 and 0.9; the clamp below keeps the unit at
                        // least that far inside the playable edge.
                        var collider   = (0.7f + random.NextFloat2(-0.2f, 0.2f)).ToF3();
                        
                        float3 position;
                        
                        // Building spawners place units in a ring around the footprint instead of
                        // around the spawner's translation.
                        if (isBuilding)
                        {
                            // The footprint grown by 0.6 plus spawnRadiusOrOffset on every side; a
                            // footprint of (10, 10, 14, 14) with an offset of 1 gives (8.4, 8.4,
                            // 15.6, 15.6).
                            var buildingBaseBounds = ((float4)buildingBase.currentMapWorldBounds) + new float4(-0.6f - spawnData.spawnRadiusOrOffset, -0.6f - spawnData.spawnRadiusOrOffset,
                                0.6f + spawnData.spawnRadiusOrOffset, 0.6f + spawnData.spawnRadiusOrOffset);
                            
                            // Picks one of four strips between the footprint and the grown
                            // rectangle; each float4 below is read as minimum xy and maximum zw.
                            var direction = random.NextInt(0, 4);

                            var bounds = new float4();
                            
                            switch (direction)
                            {
                                case 0:
                                    // Low-x strip: with the example values x in [8.4, 10) and y in
                                    // [8.4, 14).
                                    bounds = new float4(buildingBaseBounds.xy, buildingBase.currentMapWorldBounds.xw);
                                    break;
                                case 1:
                                    // High-y strip: x in [8.4, 14) and y in [14, 15.6).
                                    bounds = new float4(buildingBaseBounds.x, buildingBase.currentMapWorldBounds.w, buildingBase.currentMapWorldBounds.z, buildingBaseBounds.w);
                                    break;
                                case 2:
                                    // High-x strip: x in [14, 15.6) and y in [10, 15.6).
                                    bounds = new float4(buildingBase.currentMapWorldBounds.zy, buildingBaseBounds.zw);
                                    break;
                                case 3:
                                    // Low-y strip: x in [10, 15.6) and y in [8.4, 10).
                                    bounds = new float4(buildingBase.currentMapWorldBounds.x, buildingBaseBounds.y, buildingBaseBounds.z, buildingBase.currentMapWorldBounds.y);
                                    break;
                            }
                            
                            // Samples uniformly inside the chosen strip and turns the 2D point
                            // into a position with ToF3.
                            position = random.NextFloat2(bounds.xy, bounds.zw).ToF3();
                        }
                        else 
                        {
                            // Other spawners scatter units in a square of half-size
                            // spawnRadiusOrOffset around their own xz position; an offset of 3
                            // around (20, 40) gives x in [17, 23) and y in [37, 43).
                            var toOffset = random.NextFloat2(-spawnData.spawnRadiusOrOffset, spawnData.spawnRadiusOrOffset);
                            position     = translation.Value.xz.ToF3() + toOffset.ToF3();
                        }
                        
                        // With a half size of 100 and a margin of 0.7 on each component,
                        // coordinates end up within [-99.3, 99.3].
                        position = math.clamp(position, -_halfPlayableWorldSize + collider, _halfPlayableWorldSize - collider);

                        // Citizen prefabs are instantiated directly with only a position and a
                        // rotation.
                        if (_enemyCitizenDataRO.HasComponent(spawnEntityPrefab))
                        {
                            var citizenSpawnedEntity = _changeBuffer.Instantiate(batchIndex, spawnEntityPrefab);
                            
                            _changeBuffer.AddComponent(batchIndex, 
                                citizenSpawnedEntity, 
                                new Translation { Value = position });
                            
                            _changeBuffer.AddComponent(batchIndex,
                                citizenSpawnedEntity, 
                                new Rotation { Value = rotation});
                            
                            // Citizens skip free-position search, health, dead state, spawn effect
                            // and movement orders.
                            continue;
                        }
                        
                        // When the friendly map reports a free spot the unit is moved there; this
                        // comes after the clamp, so the reported spot is used as given.
                        if (_globalMap.GetFirstFreePosition(position.xz, out var freePosition))
                        {
                            position = freePosition.ToF3();
                        }
                        
                        // The returned entity is only used in further commands on the same change
                        // buffer; the two flags are both the negation of moveToWavesPoint.
                        var spawnedEntity = _unitSpawnUtility.Spawn(spawnEntityPrefab, 
                            position, 
                            rotation, 
                            !baseData.moveToWavesPoint, 
                            !baseData.moveToWavesPoint, 
                            hasSummonedComponent, 
                            _changeBuffer, 
                            batchIndex, 
                            ref random);
                        
                        // Reduced health only applies below 1; a share of 1 or more leaves the
                        // prefab's health untouched.
                        if (spawnData.healthPercent < 1)
                        {
                            // The Damaged tag is added only when the setting to always show damage
                            // bars is on.
                            if (_showDamagedAlways)
                            {
                                _changeBuffer.AddComponent<Components.RawComponents.Damaged>(
                                    batchIndex, 
                                    spawnedEntity);
                            }
                            
                            // SetComponent needs the prefab to carry Health already; a maxHealth
                            // of 200 and healthPercent 0.25 give a starting health of 50.
                            _changeBuffer.SetComponent(batchIndex, 
                                spawnedEntity, 
                                new Health
                                {
                                    currentHealth = _healthBaseDataRO[spawnEntityPrefab].value.Value.maxHealth * spawnData.healthPercent
                                });
                        }

                        // Dead-spawn units get Dead stamped with the current session time and
                        // false at creation.
                        if (baseData.deadSpawn)
                        {
                            _changeBuffer.AddComponent(batchIndex,
                                spawnedEntity, 
                                new Dead(_elapsedTime, false));
                        }

                        // The effect uses the unit's final position, after clamping and
                        // free-position search.
                        ProcessSpawnEffect(spawnData, batchIndex, position);

                        // Caravan prefabs get no movement orders.
                        if (!_unitSpawnUtility.IsCaravan(spawnEntityPrefab))
                        {
                            // Waves-bound units get a deferred path request, defend and
                            // attack-in-move targets at the same point, both fight-state flags
                            // combined, and the WithFinalWave tag.
                            if (baseData.moveToWavesPoint)
                            {
                                // Resolved per unit, using Translation lookups on existing
                                // entities.
                                var point = _wavesTargetUtility.GetTargetPoint(_translationDataRO);
                                
                                _navigationUtility.ForceRequestDeferred(point,
                                    spawnedEntity,
                                    batchIndex,
                                    _changeBuffer);
                                
                                _changeBuffer.AddComponent(batchIndex, 
                                    spawnedEntity, 
                                    new InDefend(point, default));
                                
                                _changeBuffer.AddComponent(batchIndex,
                                    spawnedEntity,
                                    new InAttackInMove(point));
                                
                                _changeBuffer.AddComponent(batchIndex, 
                                    spawnedEntity, 
                                    new UnitFightState(Utility.EnumsStorage.UnitFightStates.InDefend | Utility.EnumsStorage.UnitFightStates.InAttackInMove));
                                
                                _changeBuffer.AddComponent<WithFinalWave>(batchIndex, spawnedEntity);
                            }
                            else if (baseData.moveToPatrolPoints)
                            {
                                // Patrol units only get their patrol data; waves movement takes
                                // precedence when both options are set.
                                var patrolData = new EnemyPatrolData(baseData.patrolPointsId, baseData.isCirclePatrol);
                                
                                _changeBuffer.AddComponent(batchIndex, spawnedEntity, patrolData);
                            }
                        }
                    }
                }
            }
            
            /// <summary>
            /// Spawns an optional visual effect at a unit's position; a key of 0 or less means
            /// none.
            /// </summary>
            private void ProcessSpawnEffect(EnemySpawnerElement spawnData, int batchIndex, float3 position)
            {
                if (spawnData.optionalSpawnEffect <= 0)
                {
                    return;
                }
                
                var entityPrefab = _prefabsMap[spawnData.optionalSpawnEffect];
                
                var entity = _changeBuffer.Instantiate(
                    batchIndex, 
                    entityPrefab);
                            
                // SetComponent needs the effect prefab to already carry Translation.
                _changeBuffer.SetComponent(
                    batchIndex, 
                    entity, 
                    new Translation {Value = position});
                
                // Stamped with the current session time at spawn.
                _changeBuffer.AddComponent(
                    batchIndex, 
                    entity, 
                    new ShaderStartTime{ Value = _elapsedTime});
            }

            /// <summary>
            /// A spawnsLimit of 0 or less means unlimited; otherwise each round adds one, and with
            /// a limit of 3 the third round brings spawnedCount to 3 and ends the spawner.
            /// </summary>
            private void ProcessSpawnLimits(ref EnemySpawnerData baseData, ref EnemySpawner enemySpawner, int batchIndex, Entity spawnerEntity)
            {
                if (baseData.spawnsLimit <= 0)
                {
                    return;
                }

                ++enemySpawner.spawnedCount;

                if (enemySpawner.spawnedCount < baseData.spawnsLimit)
                {
                    return;
                }

                // Destroying removes the whole spawner entity and returns before any game state
                // update is queued.
                if (baseData.destroyAfterLastSpawn)
                {
                    _destroyBuffer.DestroyEntity(batchIndex, spawnerEntity);
                    return;
                }

                // Removing only the spawner component keeps the entity and its other components; a
                // Buildings game state update task is then queued through the same change buffer.
                _changeBuffer.RemoveComponent<EnemySpawner>(batchIndex, spawnerEntity);
                _gameStateArchetypesStorage.UpdateGameState(batchIndex, _changeBuffer, GameStateUpdateTaskType.Buildings);
            }
        }
        
        /// <summary>
        /// Trigger spawners: each fires on a stored damage point, on the nearest player unit within
        /// triggerRadius, or on an ended DeadlyCold disaster, then sends its units toward the
        /// trigger or has them defend where they stand.
        /// </summary>
        [BurstCompile]
        internal struct EnemyTriggerSpawnerJob : IJobEntityBatch
        {
            /// <summary>
            /// The only chunk component written; its trigger point and cooldown are read and
            /// changed per entity.
            /// </summary>
            private ComponentTypeHandle<EnemyTriggerSpawner> _enemySpawnerHandleRW;
            /// <summary>
            /// Read for the disaster singleton entity only, to learn which disaster has ended.
            /// </summary>
            [ReadOnly] private ComponentDataFromEntity<EndDisasterSingleton> _endDisasterSingletonDataRO;
            /// <summary>
            /// Positions of player units found by the radius search.
            /// </summary>
            [ReadOnly] private ComponentDataFromEntity<Translation> _translationDataRO;
            [ReadOnly] private ComponentDataFromEntity<HealthBase> _healthBaseDataRO;
            [ReadOnly] private ComponentDataFromEntity<Components.RawComponents.Summoned> _summonedDataRO;
            [ReadOnly] private EntityTypeHandle _entityTypeHandleRO;
            /// <summary>
            /// Only used to test whether a chunk holds caravan spawners.
            /// </summary>
            [ReadOnly] private ComponentTypeHandle<Caravan> _caravanHandleRO;
            /// <summary>
            /// Source of each spawner's position and full transform for the radius search and
            /// footprint bounds.
            /// </summary>
            [ReadOnly] private ComponentTypeHandle<LocalToWorld> _localToWorldHandleRO;
            [ReadOnly] private ComponentTypeHandle<BuildingBase> _buildingBaseHandleRO;
            /// <summary>
            /// Gives an environment object's size in cells for its footprint.
            /// </summary>
            [ReadOnly] private ComponentTypeHandle<EnvironmentPrefab> _environmentPrefabHandleRO;
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
            [ReadOnly] private UnitSpawnUtility.JobThread _unitSpawnUtility;
            /// <summary>
            /// Spatial map of player units, searched around each InRadius spawner.
            /// </summary>
            [ReadOnly] private SpatialSearchMap _playerUnitsMap;
            /// <summary>
            /// Enemy-side map: supplies the cell size for footprints, area ids for positions, free
            /// positions and building edge flags.
            /// </summary>
            [ReadOnly] private GlobalMap _globalMapEnemy;
            /// <summary>
            /// Only the first four entries are compared in GetSpawnerBounds.
            /// </summary>
            [ReadOnly] private NativeArray<quaternion> _rotations;
            [ReadOnly] private bool _showDamagedAlways;
            private EntityCommandBuffer.ParallelWriter _changeBuffer;
            private EntityCommandBuffer.ParallelWriter _destroyBuffer;
            private Navigation _navigationUtility;
            private float _halfPlayableWorldSize;
            /// <summary>
            /// Session time captured at scheduling; cooldowns are set and compared against it.
            /// </summary>
            private float _elapsedTime;
            private ThreadRandom _random;
            /// <summary>
            /// The EndDisasterSingleton entity found at scheduling, or Entity.Null when none
            /// exists.
            /// </summary>
            private Entity _endStartDisasterSingletonEntity;
            /// <summary>
            /// Filled in by the job system with the worker's thread index and passed to every
            /// parallel iteration call on the spatial map.
            /// </summary>
            [NativeSetThreadIndex] private int _nativeThreadIndex;

            /// <summary>
            /// Runs on the main thread: gathers singletons, maps and lookups, and schedules the job
            /// after pending access to both shared maps.
            /// </summary>
            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, JobHandle dependency, EntityCommandBuffer.ParallelWriter changeBuffer, EntityCommandBuffer.ParallelWriter destroyBuffer, Navigation navigationUtility, NativeArray<quaternion> rotations, ThreadRandom random)
            {
                var prefabsMap     = system.GetSingleton<SingletonComponents.PrefabsMapSingleton>().prefabsMap;
                var currentSettings = system.GetSingleton<SingletonComponents.CurrentSettingsSingleton>();
                var halfPlayableWorldSize = currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.playableMapSize / 2f * currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize;
                
                var globalMapEnemy = SharedNativeContainersUtility.GetContainer<GlobalMap, SharedContainerSingletons.GlobalMapEnemySingleton>(system);
                var playerUnitsMapSingleton = system.GetSingleton<SingletonComponents.PlayerUnitsSpatialMapSingleton>();
                // HasSingleton guards the lookup, so Execute can treat Entity.Null as no ended
                // disaster.
                var disasterSingletonEntity = system.HasSingleton<EndDisasterSingleton>() ? system.GetSingletonEntity<EndDisasterSingleton>() : Entity.Null;
                
                // The job waits for both shared containers, and its handle is passed back for both
                // after scheduling so later users are ordered against these reads.
                dependency = SharedNativeContainersUtility.GetReadDependency<SharedContainerSingletons.GlobalMapEnemySingleton>(system, dependency);
                dependency = SharedNativeContainersUtility.GetReadDependency<SingletonComponents.PlayerUnitsSpatialMapSingleton>(system, dependency);
                
                var job = new EnemyTriggerSpawnerJob
                {
                    _enemySpawnerHandleRW      = system.GetComponentTypeHandle<EnemyTriggerSpawner>(),
                    _endDisasterSingletonDataRO= system.GetComponentDataFromEntity<EndDisasterSingleton>(true),
                    _translationDataRO         = system.GetComponentDataFromEntity<Translation>(true),
                    _healthBaseDataRO          = system.GetComponentDataFromEntity<HealthBase>(true),
                    _summonedDataRO            = system.GetComponentDataFromEntity<Components.RawComponents.Summoned>(true),
                    _entityTypeHandleRO        = system.GetEntityTypeHandle(),
                    _caravanHandleRO           = system.GetComponentTypeHandle<Caravan>(true),
                    _localToWorldHandleRO      = system.GetComponentTypeHandle<LocalToWorld>(true),
                    _buildingBaseHandleRO      = system.GetComponentTypeHandle<BuildingBase>(true),
                    _environmentPrefabHandleRO = system.GetComponentTypeHandle<EnvironmentPrefab>(true),
                    _prefabsMap                = prefabsMap,
                    _unitSpawnUtility          = UnitSpawnUtility.JobThread.Init(system, prefabsMap, currentSettings),
                    _globalMapEnemy            = globalMapEnemy,
                    _playerUnitsMap            = playerUnitsMapSingleton.Container,
                    _changeBuffer              = changeBuffer,
                    _destroyBuffer             = destroyBuffer,
                    _navigationUtility         = navigationUtility,
                    _halfPlayableWorldSize     = halfPlayableWorldSize,
                    _elapsedTime               = system.GetSingleton<SingletonComponents.CurrentSessionTimeSingleton>().elapsedTime,
                    _rotations                 = rotations,
                    _showDamagedAlways         = system.GetSingleton<SingletonComponents.DefaultSettingsSingleton>().сommonConfiguration.currentMainSettings.data.alwaysEnableDamagedBars,
                    _random                    = random,
                    _endStartDisasterSingletonEntity = disasterSingletonEntity
                };

                // One Execute call per batch, with the batch index used as command sort key.
                dependency = job.ScheduleParallel(query, dependency);
                
                SharedNativeContainersUtility.AddReadDependency<SingletonComponents.PlayerUnitsSpatialMapSingleton>(system, dependency);
                SharedNativeContainersUtility.AddReadDependency<SharedContainerSingletons.GlobalMapEnemySingleton>(system, dependency);
                return dependency;
            }
            
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                // Taken by reference so every draw in this batch advances the same generator
                // state.
                ref var random = ref _random.GetRandomRef();
                
                var entities             = batchInChunk.GetNativeArray(_entityTypeHandleRO);
                var enemySpawners        = batchInChunk.GetNativeArray(_enemySpawnerHandleRW);
                var localToWorldArray    = batchInChunk.GetNativeArray(_localToWorldHandleRO);
                // GetNativeArray gives an empty array when the chunk lacks the component, which is
                // why Execute checks Length before indexing these two arrays.
                var buildingsBasesArray  = batchInChunk.GetNativeArray(_buildingBaseHandleRO);
                var environmentPrefabArray  = batchInChunk.GetNativeArray(_environmentPrefabHandleRO);
                var isCaravan            = batchInChunk.Has(_caravanHandleRO);
                var isBuilding           = batchInChunk.Has(_buildingBaseHandleRO);
                // Evaluated once per batch: true only when an EndDisasterSingleton entity exists
                // and its type is DeadlyCold.
                var hasDeadlyColdEnded   = _endStartDisasterSingletonEntity != Entity.Null && _endDisasterSingletonDataRO[_endStartDisasterSingletonEntity].type == DisasterType.DeadlyCold;
                
                for (var i = 0; i < batchInChunk.Count; ++i)
                {
                    var enemySpawner = enemySpawners[i];
                    // Computed per entity because caravans and environment objects each use their
                    // own transform.
                    var spawnerBounds = GetSpawnerBounds(isBuilding, isCaravan, localToWorldArray[i], buildingsBasesArray.Length > 0 ? buildingsBasesArray[i] : new BuildingBase(), environmentPrefabArray.Length > 0 ? environmentPrefabArray[i] : new EnvironmentPrefab());
                    
                    ProcessSpawner(ref enemySpawner, ref random, entities[i], localToWorldArray[i], batchIndex, spawnerBounds, hasDeadlyColdEnded);
                    enemySpawners[i] = enemySpawner;
                }
            }
            
            /// <summary>
            /// Returns the spawner footprint as an integer rectangle (min x, min y, max x, max y)
            /// in map space.
            /// </summary>
            private int4 GetSpawnerBounds(bool isBuilding, bool isCaravan, LocalToWorld localToWorld, BuildingBase buildingBase, EnvironmentPrefab environmentPrefab)
            {
                if (isCaravan)
                {
                    // A rectangle around the caravan's position; at (3.4, 7.6) this is (3, 7, 4,
                    // 8), and at whole coordinates it has zero size.
                    return new int4((int2)math.floor(localToWorld.Position.xz), (int2)math.ceil(localToWorld.Position.xz));
                }
                
                if (isBuilding)
                {
                    // Buildings already carry a map-space rectangle, used as is.
                    return buildingBase.currentMapWorldBounds;
                }
                
                // Local corners sit half the object's cell size minus 0.1 from its centre, scaled
                // by the map cell size; a cellSize of 2 and a map CellSize of 1 put them 0.9 from
                // the centre.
                var max = new float3(new float2(-(float2)environmentPrefab.value.Value.cellSize / 2f + 0.1f).ToF3()) *
                          _globalMapEnemy.CellSize;
                var min = new float3(new float2((float2)environmentPrefab.value.Value.cellSize / 2f - 0.1f).ToF3()) *
                          _globalMapEnemy.CellSize;

                // Both corners go through the full LocalToWorld matrix, so rotation and
                // translation apply; after a turn the corners can swap order, which math.min and
                // math.max sort out.
                var maxA = math.mul(localToWorld.Value, new float4(max, 1)).xyz;
                var minA = math.mul(localToWorld.Value, new float4(min, 1)).xyz;
            
                // Rounding outwards makes the integer rectangle cover the whole transformed
                // footprint; corners at 9.1 and 10.9 become 9 and 11.
                var minPoint = (int2)math.floor(math.min(maxA, minA).xz);
                var maxPoint = (int2)math.ceil(math.max(maxA, minA).xz);

                // Stays zero when the rotation matches none of the four references; if more than
                // one matched, the last check wins.
                var emptyOffset = int2.zero;

                if (localToWorld.Rotation.RotationEquals(_rotations[0]))
                {
                    emptyOffset = new int2(0, 1);
                }

                if (localToWorld.Rotation.RotationEquals(_rotations[1]))
                {
                    emptyOffset = new int2(1, 0);
                }

                if (localToWorld.Rotation.RotationEquals(_rotations[2]))
                {
                    emptyOffset = new int2(0, -1);
                }

                if (localToWorld.Rotation.RotationEquals(_rotations[3]))
                {
                    emptyOffset = new int2(-1, 0);
                }

                // Scaled to one map cell; with CellSize 2 and the first reference rotation the
                // rectangle moves by (0, 2).
                emptyOffset *= _globalMapEnemy.CellSize;

                return new int4(minPoint + emptyOffset, maxPoint + emptyOffset);
            }


            
            /// <summary>
            /// Handles one trigger spawner: checks cooldown, tries its trigger and counts a
            /// successful spawn toward the limit.
            /// </summary>
            private void ProcessSpawner(ref EnemyTriggerSpawner enemySpawner, ref Random random, Entity spawnerEntity, LocalToWorld localToWorld, int batchIndex, int4 spawnerBounds, bool hasDeadlyColdEnded)
            {
                ref var baseData = ref enemySpawner.data.Value;
                // During cooldown the stored trigger point is reset to the -999 sentinel, so
                // triggers recorded while cooling down are discarded instead of fired later.
                if (enemySpawner.spawnCooldownTime > _elapsedTime)
                {
                    enemySpawner.triggerPoint = new int2(-999);
                    return;
                }
                
                
                
                // Limits count only when a spawn actually happened.
                if (ProcessSpawn(ref baseData, ref enemySpawner, ref random, localToWorld, batchIndex, spawnerBounds, hasDeadlyColdEnded))
                {
                    ProcessSpawnLimits(ref baseData, ref enemySpawner, batchIndex, spawnerEntity);
                }
            }

            private bool ProcessSpawn(ref EnemyTriggerSpawnerData baseData, ref EnemyTriggerSpawner enemySpawner, ref Random random, LocalToWorld localToWorld, int batchIndex, int4 spawnerBounds, bool hasDeadlyColdEnded)
            {
                var success = false;
                // Each check compares triggerType with one kind, and the !success tests stop a
                // later branch from firing after an earlier one succeeded.
                if (baseData.triggerType == EnemyTriggerSpawnerType.Damage)
                {
                    success = ProcessDamageTriggerSpawn(ref baseData, ref enemySpawner, ref random, batchIndex, spawnerBounds);
                }
                
                if (baseData.triggerType == EnemyTriggerSpawnerType.InRadius && !success)
                {
                    success = ProcessRadiusTriggerSpawn(ref baseData, ref enemySpawner, ref random, localToWorld, batchIndex, spawnerBounds);
                }
                
                if (baseData.triggerType == EnemyTriggerSpawnerType.DeadlyColdDisasterEnd && !success)
                {
                    success = ProcessDisasterTriggerSpawn(ref baseData, ref random, batchIndex, spawnerBounds, hasDeadlyColdEnded);
                }

                return success;
            }
            
            /// <summary>
            /// Fires toward a stored damage point, then clears it.
            /// </summary>
            private bool ProcessDamageTriggerSpawn(ref EnemyTriggerSpawnerData baseData, ref EnemyTriggerSpawner enemySpawner, ref Random random, int batchIndex, int4 spawnerBounds)
            {
                // An x of -999 or less is the sentinel for no stored point.
                if (enemySpawner.triggerPoint.x <= -999)
                {
                    return false;
                }

                // Cooldown runs from now; with elapsed time 30 and interval 10, triggers are
                // discarded until time 40.
                enemySpawner.spawnCooldownTime = _elapsedTime + baseData.spawnTimeInterval;
                DoSpawn(ref baseData, ref random, batchIndex, spawnerBounds, enemySpawner.triggerPoint, false);
                
                // Cleared after use so the same point cannot fire twice.
                enemySpawner.triggerPoint = new int2(-999);

                return true;
            }
            
            /// <summary>
            /// Finds the nearest player unit within triggerRadius that qualifies against the
            /// spawner's bounds, and fires toward its position.
            /// </summary>
            private bool ProcessRadiusTriggerSpawn(ref EnemyTriggerSpawnerData baseData, ref EnemyTriggerSpawner enemySpawner, ref Random random, LocalToWorld localToWorld, int batchIndex, int4 spawnerBounds)
            {
                var localPosition = localToWorld.Position.xz;
                // With no player unit details in the map nothing can trigger.
                if (_playerUnitsMap.CurrentDetailCount == 0)
                {
                    return false;
                }
                
                var triggerPoint = float2.zero;
                // Starts at float.MaxValue so the first qualifying unit always becomes the
                // candidate; afterwards only strictly closer units replace it.
                var triggerDistanceSquared = float.MaxValue;
                var hasTriggerPoint = false;
                
                // Starts a search centred on the spawner's xz position with triggerRadius.
                _playerUnitsMap.BeginIterateParallel(localPosition, baseData.triggerRadius, 0f, _nativeThreadIndex);
                while (_playerUnitsMap.IterateParallel(out var isCenter, out var isEnd, _nativeThreadIndex))
                {
                    // Once a candidate exists, reaching an entry flagged isEnd stops the search;
                    // without one the loop goes on until IterateParallel returns false.
                    if (isEnd && hasTriggerPoint)
                    {
                        break;
                    }
                    
                    var entity = _playerUnitsMap.GetCurrentEntityParallel(_nativeThreadIndex);
                    
                    // Entries flagged as centre, default entities and entities without Translation
                    // carry no usable unit position and are skipped.
                    if (isCenter)
                    {
                        continue;
                    }
                    
                    if (entity == default)
                    {
                        continue;
                    }
                    
                    if (!_translationDataRO.HasComponent(entity))
                    {
                        continue;
                    }

                    var translation = _translationDataRO[entity];
                    var position = translation.Value.xz;
                    // The unit's area on the enemy map, passed to the edge query below.
                    var cellId = _globalMapEnemy.GetAreaIdByPosition(position);
                    
                    // Squared distances keep the same order as real distances without a square
                    // root.
                    var distance = math.distancesq(localPosition, position);
                    if (distance >= triggerDistanceSquared)
                    {
                        continue;
                    }

                    // A unit qualifies only if at least one of the four returned flags for the
                    // spawner's bounds and its area is set; several set flags just write the same
                    // candidate again.
                    var buildingEdgePoints = _globalMapEnemy.GetBuildingEdgePoints(spawnerBounds, out _, out _, out _, cellId);
                    for (var i = 0; i < 4; i++)
                    {
                        if (!buildingEdgePoints[i])
                        {
                            continue;
                        }
                        
                        triggerPoint = position;
                        triggerDistanceSquared = distance;
                        hasTriggerPoint = true;
                    }
                }

                // No qualifying unit means no spawn and no cooldown.
                if (!hasTriggerPoint)
                {
                    return false;
                }
                
                // Cooldown is only started when a spawn happens.
                enemySpawner.spawnCooldownTime = _elapsedTime + baseData.spawnTimeInterval;
                
                // The nearest qualifying unit's position becomes the point that DoSpawn sends
                // units toward.
                DoSpawn(ref baseData, ref random, batchIndex, spawnerBounds, triggerPoint, false);
                return true;
            }
            
            private bool ProcessDisasterTriggerSpawn(ref EnemyTriggerSpawnerData baseData, ref Random random, int batchIndex, int4 spawnerBounds, bool hasDeadlyColdEnded)
            {
                // Fires on each update in which the flag holds; no cooldown is set here, and
                // ProcessSpawnLimits counts every firing.
                if (!hasDeadlyColdEnded)
                {
                    return false;
                }
                
                // The zero point is not used for targeting because ignoreTriggerPoint is true; it
                // only feeds the initial area lookup in DoSpawn.
                DoSpawn(ref baseData, ref random, batchIndex, spawnerBounds, float2.zero, true);
                return true;
            }
            
            /// <summary>
            /// Spawns every spawnBatch entry around spawnerBounds and gives each non-caravan unit
            /// either a move-and-attack order toward the trigger point or a defend order at its own
            /// position.
            /// </summary>
            private void DoSpawn(ref EnemyTriggerSpawnerData baseData, ref Random random, int batchIndex, int4 spawnerBounds, float2 triggerPoint, bool ignoreTriggerPoint)
            {
                // An id of -1 means the trigger point has no area on the enemy map; a free
                // position is then searched for, and if one is found both the point and its area
                // id are replaced, otherwise the id stays -1.
                var triggerAreaId =  _globalMapEnemy.GetAreaIdByPosition(triggerPoint);
                if (triggerAreaId == -1)
                {
                    if (_globalMapEnemy.GetFirstFreePosition(triggerPoint, out var newTriggerPoint, -1, 8))
                    {
                        triggerPoint = newTriggerPoint;
                        triggerAreaId = _globalMapEnemy.GetAreaIdByPosition(triggerPoint);
                    }
                }
                
                // Each entry is an independent group with its own prefab, count, offset, health
                // share and effect.
                for (var i = 0; i < baseData.spawnBatch.Length; ++i)
                {
                    var spawnData            = baseData.spawnBatch[i];
                    var spawnEntityPrefab    = _prefabsMap[spawnData.prefabReference];
                    var hasSummonedComponent = _summonedDataRO.HasComponent(spawnEntityPrefab);
                    
                    // The upper bound of countRange is excluded, as in the timed job.
                    var countToSpawn         = random.NextInt(spawnData.countRange.x, spawnData.countRange.y);
                    for (var j = 0; j < countToSpawn; ++j)
                    {
                        // Random turn about the vertical axis only.
                        var rotation   = quaternion.Euler(0, random.NextFloat(0, 360), 0, math.RotationOrder.ZXY);
                        // A margin between 0.5 and 0.9 per component for the final clamp.
                        var collider   = (0.7f + random.NextFloat2(-0.2f, 0.2f)).ToF3();
                        
                        // Same ring placement as the timed job's building case, but around
                        // spawnerBounds, which may come from a caravan, building or environment
                        // object.
                        var buildingBaseBounds = ((float4)spawnerBounds) + new float4(-0.6f - spawnData.spawnRadiusOrOffset, -0.6f - spawnData.spawnRadiusOrOffset,
                            0.6f + spawnData.spawnRadiusOrOffset, 0.6f + spawnData.spawnRadiusOrOffset);
                            
                        // Picks one of four strips between the footprint and the grown rectangle,
                        // each read as minimum xy and maximum zw.
                        var direction = random.NextInt(0, 4);

                        var bounds = new float4();
                            
                        switch (direction)
                        {
                            case 0:
                                bounds = new float4(buildingBaseBounds.xy, spawnerBounds.xw);
                                break;
                            case 1:
                                bounds = new float4(buildingBaseBounds.x, spawnerBounds.w, spawnerBounds.z, buildingBaseBounds.w);
                                break;
                            case 2:
                                bounds = new float4(spawnerBounds.zy, buildingBaseBounds.zw);
                                break;
                            case 3:
                                bounds = new float4(spawnerBounds.x, buildingBaseBounds.y, buildingBaseBounds.z, spawnerBounds.y);
                                break;
                        }
                            
                        var position = random.NextFloat2(bounds.xy, bounds.zw).ToF3();
                        
                        // The free position is searched before clamping, so the final position
                        // always lies in the clamped range.
                        if (_globalMapEnemy.GetFirstFreePosition(position.xz, out var freePosition))
                        {
                            position = freePosition.ToF3();
                        }
                        
                        position = math.clamp(position, -_halfPlayableWorldSize + collider, _halfPlayableWorldSize - collider);
                        // Trigger-spawned units always get false and true for the two flags the
                        // timed job derives from moveToWavesPoint.
                        var spawnedEntity = _unitSpawnUtility.Spawn(spawnEntityPrefab, 
                            position, 
                            rotation, 
                            false, 
                            true, 
                            hasSummonedComponent, 
                            _changeBuffer, 
                            batchIndex,
                            ref random);
                        
                        // Reduced starting health only below 1, with the Damaged tag added when
                        // the setting asks for it.
                        if (spawnData.healthPercent < 1)
                        {
                            if (_showDamagedAlways)
                            {
                                _changeBuffer.AddComponent<Components.RawComponents.Damaged>(
                                    batchIndex, 
                                    spawnedEntity);
                            }
                            
                            // A maxHealth of 200 and healthPercent 0.5 give a starting health of
                            // 100; the prefab must already carry Health.
                            _changeBuffer.SetComponent(batchIndex, 
                                spawnedEntity, 
                                new Health
                                {
                                    currentHealth = _healthBaseDataRO[spawnEntityPrefab].value.Value.maxHealth * spawnData.healthPercent
                                });
                        }

                        // The effect uses the final, clamped position.
                        ProcessSpawnEffect(spawnData, batchIndex, position);
                        
                        // Caravan prefabs get no orders.
                        if (!_unitSpawnUtility.IsCaravan(spawnEntityPrefab))
                        {
                            // A unit defends its own position when it landed in a different area
                            // from the trigger point, when the trigger area is unknown, or when
                            // the trigger point is ignored; the single | operators evaluate all
                            // three operands.
                            if (_globalMapEnemy.GetAreaIdByPosition(position.xz) != triggerAreaId | triggerAreaId == -1 | ignoreTriggerPoint)
                            {
                                _changeBuffer.AddComponent(batchIndex, 
                                    spawnedEntity, 
                                    new InDefend(position.xz, default));
                                
                                _changeBuffer.AddComponent(batchIndex, 
                                    spawnedEntity, 
                                    new UnitFightState(Utility.EnumsStorage.UnitFightStates.InDefend));
                                
                                continue;
                            }
                            
                            // Clamped with this unit's margin and written back, so later units in
                            // the same call start from the already clamped point.
                            triggerPoint = math.clamp(triggerPoint.ToF3(), -_halfPlayableWorldSize + collider, _halfPlayableWorldSize - collider).xz;
                            
                            // Requests a deferred path to the trigger point through the change
                            // buffer.
                            _navigationUtility.ForceRequestDeferred(triggerPoint,
                                spawnedEntity,
                                batchIndex,
                                _changeBuffer);
                                
                            // Attack-in-move and defend targets share the trigger point, and both
                            // fight-state flags are set together below.
                            _changeBuffer.AddComponent(batchIndex, 
                                spawnedEntity, 
                                new InAttackInMove(triggerPoint));
                            
                            _changeBuffer.AddComponent(batchIndex, 
                                spawnedEntity, 
                                new InDefend(triggerPoint, default));
                                
                            _changeBuffer.AddComponent(batchIndex, 
                                spawnedEntity, 
                                new UnitFightState(Utility.EnumsStorage.UnitFightStates.InDefend | Utility.EnumsStorage.UnitFightStates.InAttackInMove));
                        }
                    }
                }
            }
            
            /// <summary>
            /// Spawns an optional visual effect at a unit's position; a key of 0 or less means
            /// none.
            /// </summary>
            private void ProcessSpawnEffect(EnemySpawnerElement spawnData, int batchIndex, float3 position)
            {
                if (spawnData.optionalSpawnEffect <= 0)
                {
                    return;
                }
                
                var entityPrefab = _prefabsMap[spawnData.optionalSpawnEffect];
                
                var entity = _changeBuffer.Instantiate(
                    batchIndex, 
                    entityPrefab);
                            
                // The effect prefab must already carry Translation for SetComponent to succeed.
                _changeBuffer.SetComponent(
                    batchIndex, 
                    entity, 
                    new Translation {Value = position});
                
                // Stamped with the current session time at spawn.
                _changeBuffer.AddComponent(
                    batchIndex, 
                    entity, 
                    new ShaderStartTime{ Value = _elapsedTime});
            }

            /// <summary>
            /// A spawnsLimit of 0 or less means unlimited; otherwise each successful trigger adds
            /// one, and on reaching the limit the spawner is destroyed or loses its component.
            /// </summary>
            private void ProcessSpawnLimits(ref EnemyTriggerSpawnerData baseData, ref EnemyTriggerSpawner enemySpawner, int batchIndex, Entity spawnerEntity)
            {
                if (baseData.spawnsLimit <= 0)
                {
                    return;
                }

                ++enemySpawner.spawnedCount;

                if (enemySpawner.spawnedCount < baseData.spawnsLimit)
                {
                    return;
                }

                if (baseData.destroyAfterLastSpawn)
                {
                    _destroyBuffer.DestroyEntity(batchIndex, spawnerEntity);
                    return;
                }
                
                // Unlike the timed job, removing the component here queues no game state update.
                _changeBuffer.RemoveComponent<EnemyTriggerSpawner>(batchIndex, spawnerEntity);
            }
        }

        #endregion
    }
}
