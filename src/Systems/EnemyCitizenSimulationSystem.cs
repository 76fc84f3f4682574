/*
 * Spawns enemy citizens, keeps per-spawn-group tables of weighted points of interest and shelters,
 * and schedules the fear and targeting jobs that move the citizens. Each update chains every job
 * on Dependency. When the enemy global map reports updates, or on the first update, three
 * single-threaded jobs rebuild the tables in a fixed order: count, then size, then fill. After
 * that, spawning, fear and targeting run in parallel over chunks, in that order. Table key 0 holds
 * every interest point and a nonzero key holds only its own group's points; the system owns these
 * persistent maps and frees them in OnDestroy.
 */
using Attributes;
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.NativeContainers;
using static Components.Navigation;
using static Unity.Entities.ComponentType;
using Random = Unity.Mathematics.Random;

namespace Systems
{
    public partial class EnemyCitizenSimulationSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Fallback values that EnemyCitizenSimulationUtility uses when the mission difficulty has
        /// no citizen simulation config. The cooldowns are in seconds and the radius is in world
        /// units.
        /// </summary>
        private const float TARGET_SWITCH_COOLDOWN = 10f;
        private const float FEAR_COOLDOWN = 20f;
        private const float FEAR_SEARCH_RADIUS = 60f;
        private const float FEAR_SPEED_MODIFIER = 4f;
        
        /// <summary>
        /// Queries built once in OnCreateSimulation and reused by every job each update.
        /// </summary>
        private EntityQuery _spawnersQuery;
        private EntityQuery _enemyCitizensQuery;
        private EntityQuery _enemyCitizenInterestPointsQuery;
        
        private Navigation                                      _navigationUtility;
        /// <summary>
        /// Countdown in seconds to the next fear-trigger scan, decremented by DeltaTime each update
        /// and reset to 1 once it reaches zero. This gives roughly one scan per second, and because
        /// it starts at 0 the first update scans.
        /// </summary>
        private float                                           _fearCheckTick;
        /// <summary>
        /// Forces the point tables to be built on the first update, even when the global map
        /// reports no change.
        /// </summary>
        private bool                                            _firstRun;
        /// <summary>
        /// Per-group counts written by PreparePointsOfInterestsJob and read by the resize job to
        /// size the lists. Key 0 counts every interest point, and a nonzero key counts only its own
        /// group.
        /// </summary>
        private NativeParallelHashMap<int, int>                 _sheltersPerGroupCount;
        /// <summary>
        /// Per-group weighted lists filled by BuildPointsOfInterestsJob. The fear job reads the
        /// shelter maps and the targeting job reads the point-of-interest maps, both read-only.
        /// </summary>
        private NativeParallelHashMap<int, PointsOfInterest>    _shelters;
        private NativeParallelHashMap<int, int>                 _pointsOfInterestPerGroupCount;
        private NativeParallelHashMap<int, PointsOfInterest>    _pointsOfInterest;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // The Any clause guarantees that each spawner has BuildingBase or EnvironmentPrefab;
            // the spawn job relies on this to pick where its bounds come from. Entities under
            // construction or queued for destruction are excluded.
            EntityQueryDesc spawnersQueryDesc = new EntityQueryDesc
                                                {
                                                        All = new ComponentType[]
                                                              {
                                                                      ReadOnly<EnemyCitizenSpawner>(),
                                                              },
                                                        Any = new ComponentType[]
                                                              {
                                                                      ReadOnly<BuildingBase>(),
                                                                      ReadOnly<EnvironmentPrefab>(),
                                                              },
                                                        None = new ComponentType[]
                                                               {
                                                                       ReadOnly<CurrentBuildingForConstruction>(),
                                                                       ReadOnly<BuildingDestroyRequest>(),
                                                                       ReadOnly<DelayedDestroy>(),
                                                               }
                                                };
            
            EntityQueryDesc enemyCitizensQueryDesc = new EntityQueryDesc
                                                     {
                                                             All = new ComponentType[]
                                                                   {
                                                                           ReadOnly<EnemyCitizen>(),
                                                                   },
                                                             None = new ComponentType[]
                                                                    {
                                                                            ReadOnly<Exploded>(),
                                                                            ReadOnly<DelayedDestroy>(),
                                                                    }
                                                     };
            
            // Uses the same filters as the spawner query, so interest points on buildings that are
            // being built or destroyed never enter the tables.
            EntityQueryDesc enemyCitizensInterestPointsQueryDesc = new EntityQueryDesc
                                                                    {
                                                                            All = new ComponentType[]
                                                                                  {
                                                                                          ReadOnly<EnemyCitizenInterestPoint>(),
                                                                                  },
                                                                            Any = new ComponentType[]
                                                                                  {
                                                                                          ReadOnly<BuildingBase>(),
                                                                                          ReadOnly<EnvironmentPrefab>(),
                                                                                  },
                                                                            None = new ComponentType[]
                                                                                   {
                                                                                           ReadOnly<CurrentBuildingForConstruction>(),
                                                                                           ReadOnly<BuildingDestroyRequest>(),
                                                                                           ReadOnly<DelayedDestroy>(),
                                                                                   }
                                                                    };
            
            _spawnersQuery                  = GetEntityQuery(spawnersQueryDesc);
            _enemyCitizensQuery             = GetEntityQuery(enemyCitizensQueryDesc);
            _enemyCitizenInterestPointsQuery = GetEntityQuery(enemyCitizensInterestPointsQueryDesc);
            
            RequireSingletonForUpdate<GameRunningSingleton>();
            // This query is the union of the two descriptions, so the system updates while
            // spawners or citizens exist, and only while the game-running singleton is present.
            RequireForUpdate(GetEntityQuery(new[] {spawnersQueryDesc, enemyCitizensQueryDesc}));
            
            _navigationUtility = Navigation.Initialize(this);
            // A capacity of 1 is only the starting size; the resize job adds one entry per group
            // key the count maps contain.
            _pointsOfInterest = new NativeParallelHashMap<int, PointsOfInterest>(1, Allocator.Persistent);
            _pointsOfInterestPerGroupCount = new NativeParallelHashMap<int, int>(1, Allocator.Persistent);
            _shelters = new NativeParallelHashMap<int, PointsOfInterest>(1, Allocator.Persistent);
            _sheltersPerGroupCount = new NativeParallelHashMap<int, int>(1, Allocator.Persistent);
            _firstRun = true;
        }

        /// <summary>
        /// Weighted candidate list for one spawn group. Index i of points and index i of weights
        /// describe the same interest entity, and weightSum is their total, used to normalise
        /// weighted random picks. The lists are persistent and owned by the map entry.
        /// </summary>
        [System.Serializable]
        internal struct PointsOfInterest : System.IDisposable
        {
            public UnsafeList<PointOfInterest>  points;
            public UnsafeList<float>            weights;
            public float                        weightSum;
            
            public void Dispose()
            {
                if (points.IsCreated) points.Dispose();
                if (weights.IsCreated) weights.Dispose();
            }
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
           if (_pointsOfInterestPerGroupCount.IsCreated) _pointsOfInterestPerGroupCount.Dispose();
           if (_sheltersPerGroupCount.IsCreated) _sheltersPerGroupCount.Dispose();
                
           if (_pointsOfInterest.IsCreated)
           {
               // Freeing the map does not free the UnsafeLists stored as its values, so each entry
               // is disposed first.
               foreach (KeyValue<int,PointsOfInterest> value in _pointsOfInterest) value.Value.Dispose();
               _pointsOfInterest.Dispose();
           }

           if (_shelters.IsCreated)
           {
               foreach (KeyValue<int,PointsOfInterest> value in _shelters) value.Value.Dispose();
               _shelters.Dispose();
           }
                   
        }

        /// <summary>
        /// Per-frame flow: navigation refresh, shared-map read dependencies, an optional table
        /// rebuild, then spawn, fear and targeting, and finally read registration and the fear
        /// countdown reset.
        /// </summary>
        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // Refreshed before any job copies _navigationUtility by value below.
            _navigationUtility.Update(this);
            // Decremented before being handed to the fear job, so the job sees a value ≤ 0 on the
            // update where the countdown runs out.
            _fearCheckTick -= Time.DeltaTime;

            GlobalMap globalMapEnemy  = SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapEnemySingleton>(this);
            // Chains the jobs after any job that writes the shared enemy global map. The player
            // spatial map is chained the same way just below.
            Dependency = SharedNativeContainersUtility.GetReadDependency<GlobalMapEnemySingleton>(this, Dependency);
            
            Dependency = SharedNativeContainersUtility.GetReadDependency<PlayerUnitsSpatialMapSingleton>(this, Dependency);
            Utility.SpatialSearchMap playersSpatialMap = SharedNativeContainersUtility.GetContainer<Utility.SpatialSearchMap, PlayerUnitsSpatialMapSingleton>(this);
            float elapsedTime = GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;
            // A single parallel writer is shared by the spawn and fear jobs; each job passes its
            // batchIndex as the sort key.
            var changeBufferParallel = ChangeCommandBuffer.AsParallelWriter();

            // The optional config may be null, in which case the utility falls back to the
            // constants above.
            var config = this.GetSingleton<CurrentSettingsSingleton>().missionDifficultyConfiguration.optionalEnemyCitizensSimulationConfig;
            EnemyCitizenSimulationUtility simulationUtility = new EnemyCitizenSimulationUtility(config);

            // The three rebuild jobs must run in this order. Counts come first, then the lists get
            // enough capacity, and only then is the fill job's AddNoResize guaranteed room.
            if (globalMapEnemy.HasUpdates || _firstRun)
            {
                Dependency = PreparePointsOfInterestsJob.Schedule(this, _enemyCitizenInterestPointsQuery, 
                                                  Dependency, _pointsOfInterestPerGroupCount, _sheltersPerGroupCount);
                Dependency = PointsOfInterestsResizeJob.Schedule(Dependency, _pointsOfInterestPerGroupCount, _sheltersPerGroupCount,
                                                  _pointsOfInterest, _shelters);
                Dependency = BuildPointsOfInterestsJob.Schedule(this, _enemyCitizenInterestPointsQuery,
                                                      Dependency, globalMapEnemy, _pointsOfInterest, _shelters);
            }
            // Citizens created here through the command buffer exist only after playback, so the
            // fear and targeting jobs first see them on a later update.
            Dependency = SpawnEnemyCitizensJob.ScheduleParallel(this, _spawnersQuery, Dependency, globalMapEnemy, 
                                                                changeBufferParallel);
            // Fear runs before targeting and writes inFear into the chunk. Targeting is chained
            // after it, so a citizen frightened this frame is already skipped by targeting.
            Dependency = EnemyCitizensFearJob.ScheduleParallel(this, _enemyCitizensQuery, Dependency, 
                                                               changeBufferParallel, _navigationUtility, globalMapEnemy, elapsedTime,
                                                               playersSpatialMap, _fearCheckTick, _shelters, simulationUtility);
            Dependency = EnemyCitizensTargetingJob.ScheduleParallel(this, _enemyCitizensQuery, Dependency, _navigationUtility, 
                                                                    globalMapEnemy, elapsedTime, _pointsOfInterest, simulationUtility);
            
            
            // Registers this system's jobs as readers, so later writers of the shared maps wait
            // for them.
            SharedNativeContainersUtility.AddReadDependency<GlobalMapEnemySingleton>(this, Dependency);
            SharedNativeContainersUtility.AddReadDependency<PlayerUnitsSpatialMapSingleton>(this, Dependency);

            // The reset happens after scheduling, so the fear job has already received the expired
            // value. For example, with 0.02 left and a delta of 0.033 the tick becomes -0.013, the
            // job scans, and the tick is set back to 1.
            if (_fearCheckTick <= 0f) _fearCheckTick = 1f;
            
            _firstRun = false;
        }

        [BurstCompile]
        internal partial struct SpawnEnemyCitizensJob : IJobEntityBatch
        {
            /// <summary>
            /// Every handle here is read-only, which lets batches run in parallel; the only output
            /// goes through the command buffer.
            /// </summary>
            [ReadOnly]
            private ComponentTypeHandle<EnemyCitizenInterestPoint>     _enemyCitizenInterestPointHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<EnemyCitizenSpawner>            _enemyCitizenSpawnerHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<EnvironmentPrefab>              _environmentPrefabHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<BuildingBase>                   _buildingBaseHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<LocalToWorld>                   _localToWorldHandleRO;
            [ReadOnly]
            private EntityTypeHandle                                    _entityHandleRO;
            [ReadOnly]
            private GlobalMap                                           _globalMapEnemyRO;
            [ReadOnly]
            private NativeParallelHashMap<int, Entity>                  _prefabsMap;
            
            private EntityCommandBuffer.ParallelWriter                  _changeBufferParallel;
            /// <summary>
            /// Random state that Execute takes by reference, so each draw within a batch advances
            /// the same state.
            /// </summary>
            private ThreadRandom                                        _random;

            /// <summary>
            /// Returns the incoming dependency unchanged when no spawner matches, which skips the
            /// job entirely.
            /// </summary>
            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, JobHandle dependency, 
                                                     GlobalMap globalMapEnemy, EntityCommandBuffer.ParallelWriter changeBufferParallel)
            {
                if (query.IsEmptyIgnoreFilter) return dependency;

                dependency = new SpawnEnemyCitizensJob
                             {
                                     _enemyCitizenInterestPointHandleRO = system.GetComponentTypeHandle<EnemyCitizenInterestPoint>(true),
                                     _enemyCitizenSpawnerHandleRO = system.GetComponentTypeHandle<EnemyCitizenSpawner>(true),
                                     _environmentPrefabHandleRO = system.GetComponentTypeHandle<EnvironmentPrefab>(true),
                                     _buildingBaseHandleRO = system.GetComponentTypeHandle<BuildingBase>(true),
                                     _localToWorldHandleRO = system.GetComponentTypeHandle<LocalToWorld>(true),
                                     _entityHandleRO = system.GetEntityTypeHandle(),
                                     _globalMapEnemyRO = globalMapEnemy,
                                     _prefabsMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap,
                                     _changeBufferParallel = changeBufferParallel,
                                     _random = system.GetSingleton<ThreadRandomSingleton>().Random
                             }.ScheduleParallel(query, dependency);
                return dependency;
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var chunkEntities                    = batchInChunk.GetNativeArray(_entityHandleRO);
                var chunkBuildingBase                = batchInChunk.GetNativeArray(_buildingBaseHandleRO);
                var chunkLocalToWorld                = batchInChunk.GetNativeArray(_localToWorldHandleRO);
                var chunkEnvironmentPrefab           = batchInChunk.GetNativeArray(_environmentPrefabHandleRO);
                var chunkEnemyCitizenSpawner         = batchInChunk.GetNativeArray(_enemyCitizenSpawnerHandleRO);
                var chunkEnemyCitizenInterestPoint   = batchInChunk.GetNativeArray(_enemyCitizenInterestPointHandleRO);
                
                // The check is done once per chunk because all entities in a chunk share one
                // archetype. Without BuildingBase, the query guarantees EnvironmentPrefab.
                bool isPrefab = batchInChunk.Has(_buildingBaseHandleRO);
                var cellSizeHalf = _globalMapEnemyRO.CellSizeHalf;
                ref var random = ref _random.GetRandomRef();
                
                for (int i = 0; i < chunkEntities.Length; i++)
                {
                    var entity = chunkEntities[i];
                    var enemyCitizenSpawner = chunkEnemyCitizenSpawner[i];
                    float4 spawnWorldBounds;
                    
                    if (isPrefab)
                    {
                        // Bounds hold min x,y in xy and max x,y in zw, widened by 0.5 on each
                        // side. For example, (10,20,14,24) becomes (9.5,19.5,14.5,24.5).
                        spawnWorldBounds =  (float4)chunkBuildingBase[i].currentMapWorldBounds + 
                                            new float4(-.5f, -.5f, .5f, .5f);
                    }
                    else
                    {
                        var lt = chunkLocalToWorld[i];
                        var envPrefab = chunkEnvironmentPrefab[i].value.Value;
                        // Environment objects have no stored bounds, so the bounds come from the
                        // transform and the prefab's cell size scaled by the map's half cell size.
                        spawnWorldBounds = lt.Value.WorldToWorldBound(envPrefab.cellSize * cellSizeHalf) + 
                                           new float4(-.5f, -.5f, .5f, .5f);

                    }

                    var spawnGroup = chunkEnemyCitizenInterestPoint[i].spawnGroup;
                    SpawnCitizens(ref random, ref enemyCitizenSpawner, batchIndex, spawnWorldBounds, spawnGroup);
                    // Removing the spawner makes each spawner fire once. The removal applies at
                    // playback, after which the entity drops out of the spawner query.
                    _changeBufferParallel.RemoveComponent<EnemyCitizenSpawner>(batchIndex, entity);
                }
            }
            
            /// <summary>
            /// Instantiates prefabsSpawnCount citizens; a count of 0 spawns nothing. Each citizen
            /// uses a random key from the blob (the NextInt upper bound is exclusive) looked up in
            /// the prefab map, and a position drawn uniformly inside the bounds. The spawn group is
            /// copied onto the new citizen so that later table lookups use its group.
            /// </summary>
            private void SpawnCitizens(ref Random random, ref EnemyCitizenSpawner enemyCitizenSpawners, int batchIndex, float4 spawnWorldBounds, int spawnGroup)
            {
                ref var prefabsBlob = ref enemyCitizenSpawners.prefabs.Value;
                for (int i = 0; i < enemyCitizenSpawners.prefabsSpawnCount; i++)
                {
                    Entity prefab = _prefabsMap[prefabsBlob[random.NextInt(0, prefabsBlob.Length)]];
                    Entity e = _changeBufferParallel.Instantiate(batchIndex, prefab);
                    float3 position = random.NextFloat2(spawnWorldBounds.xy, spawnWorldBounds.zw).ToF3();
                    _changeBufferParallel.SetComponent(batchIndex, e, new Translation { Value = position });
                    _changeBufferParallel.SetComponent(batchIndex, e, EnemyCitizen.Instantiate(spawnGroup));
                }
            }
            
        }

        [BurstCompile]
        internal partial struct PreparePointsOfInterestsJob : IJobEntityBatch
        {
            /// <summary>
            /// Counters shared across batches. This job uses Schedule, which runs on one thread,
            /// because every increment is an unsynchronised read-modify-write on the maps.
            /// </summary>
            private NativeParallelHashMap<int, int> _pointsOfInterestPerGroupCount;
            private NativeParallelHashMap<int, int> _sheltersPerGroupCount;
            
            [ReadOnly]
            private ComponentTypeHandle<EnemyCitizenInterestPoint>     _enemyCitizenInterestPointHandleRO;
            
            public static JobHandle Schedule(SystemBase system, EntityQuery query, 
                                             JobHandle dependency, NativeParallelHashMap<int, int> pointsOfInterestPerGroupCount, NativeParallelHashMap<int, int> sheltersPerGroupCount)
            {
                dependency = new PreparePointsOfInterestsJob
                             {
                                     _pointsOfInterestPerGroupCount = pointsOfInterestPerGroupCount,
                                     _sheltersPerGroupCount = sheltersPerGroupCount,
                                     _enemyCitizenInterestPointHandleRO = system.GetComponentTypeHandle<EnemyCitizenInterestPoint>(true)
                             }.Schedule(query, dependency);
                return dependency;
            }
            
            /// <summary>
            /// Each interest point adds to the point counts, and a shelter also adds to the shelter
            /// counts. The counting rule matches the one BuildPointsOfInterestsJob uses to add
            /// entries.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var chunkEnemyCitizenInterestPoint     = batchInChunk.GetNativeArray(_enemyCitizenInterestPointHandleRO);

                for (int i = 0; i < chunkEnemyCitizenInterestPoint.Length; i++)
                {
                    int spawnGroup = chunkEnemyCitizenInterestPoint[i].spawnGroup;
                    ProcessPointOfInterest(spawnGroup, _pointsOfInterestPerGroupCount);

                    var interestPoint = chunkEnemyCitizenInterestPoint[i];

                    if (interestPoint.data.Value.isShelter) ProcessPointOfInterest(spawnGroup, _sheltersPerGroupCount);

                }
            }

            /// <summary>
            /// Adds one to the point's own group when it is nonzero, and always adds one to key 0.
            /// For example, points in groups 0, 3 and 3 give {0:3, 3:2}.
            /// </summary>
            private void ProcessPointOfInterest(int spawnGroup, NativeParallelHashMap<int, int> counter)
            {
                if (spawnGroup != 0)
                {
                    if (!counter.ContainsKey(spawnGroup)) counter.Add(spawnGroup, 1);
                    else
                    {
                        int counterVal = counter[spawnGroup];
                        counterVal++;
                        counter[spawnGroup] = counterVal;
                    }
                }

                if (!counter.ContainsKey(0))
                {
                    counter.Add(0, 1);
                    return;
                }
                int counterValAll = counter[0];
                counterValAll++;
                counter[0] = counterValAll;
            }
        }
        
        [BurstCompile]
        private partial struct PointsOfInterestsResizeJob : IJob
        {
            
            /// <summary>
            /// Output maps, read-write. The job is a single IJob over all keys.
            /// </summary>
            private NativeParallelHashMap<int, PointsOfInterest>  _pointsOfInterestRW;
            private NativeParallelHashMap<int, PointsOfInterest>  _sheltersRW;

            [ReadOnly]
            private NativeParallelHashMap<int, int>     _pointsOfInterestPerGroupCount;
            [ReadOnly]
            private NativeParallelHashMap<int, int>     _sheltersPerGroupCount;

            public static JobHandle Schedule(JobHandle dependency, NativeParallelHashMap<int, int> pointsOfInterestPerGroupCount, 
                                             NativeParallelHashMap<int, int> sheltersPerGroupCount, 
                                             NativeParallelHashMap<int, PointsOfInterest> pointsOfInterest, 
                                             NativeParallelHashMap<int, PointsOfInterest> shelters)
            {
                dependency = new PointsOfInterestsResizeJob
                {
                    _pointsOfInterestRW = pointsOfInterest,
                    _sheltersRW = shelters,
                    _pointsOfInterestPerGroupCount = pointsOfInterestPerGroupCount,
                    _sheltersPerGroupCount = sheltersPerGroupCount,
                }.Schedule(dependency);
                return dependency;
            }
            
            /// <summary>
            /// Walks every key of the two count maps. A group missing from the counts keeps its
            /// existing list untouched.
            /// </summary>
            public void Execute()
            {
                var pointsOfInterestsKeys = _pointsOfInterestPerGroupCount.GetKeyArray(Allocator.Temp);
                for (int i = 0; i < pointsOfInterestsKeys.Length; i++)
                {
                    var key = pointsOfInterestsKeys[i];
                    ProcessPointOfInterest(key, _pointsOfInterestPerGroupCount[key], _pointsOfInterestRW);
                }

                var sheltersKeys = _sheltersPerGroupCount.GetKeyArray(Allocator.Temp);
                for (int i = 0; i < sheltersKeys.Length; i++)
                {
                    var key = sheltersKeys[i];
                    ProcessPointOfInterest(key, _sheltersPerGroupCount[key], _sheltersRW);
                }
            }

            /// <summary>
            /// A new group gets persistent lists with capacity equal to its count. An existing
            /// group has its lists and weightSum cleared and its capacity raised, so the fill step
            /// can append without growing.
            /// </summary>
            private static void ProcessPointOfInterest(int spawnGroup, int count, NativeParallelHashMap<int, PointsOfInterest> data)
            {
                if (!data.ContainsKey(spawnGroup))
                {
                    var newPointOfInterest = new PointsOfInterest()
                                             {
                                                     points = new UnsafeList<PointOfInterest>(count, Allocator.Persistent),
                                                     weights = new UnsafeList<float>(count, Allocator.Persistent),
                                                     weightSum = 0f
                                             };
                    data.Add(spawnGroup, newPointOfInterest);
                }
                else
                {
                    // The entry is a struct copy, so the cleared lengths and the new capacity
                    // reach the map only through the write-back below.
                    var pointOfInterest = data[spawnGroup];
                    pointOfInterest.points.Clear();
                    pointOfInterest.weights.Clear();
                    pointOfInterest.weightSum = 0f;

                    if (count > pointOfInterest.points.Length)
                    {
                        pointOfInterest.points.SetCapacity(count);
                        pointOfInterest.weights.SetCapacity(count);
                    }
                    
                    data[spawnGroup] = pointOfInterest;
                }
            }
        }
        
        /// <summary>
        /// One interest entity with up to four edge points around its bounds. Each lane of
        /// pointsAreas holds the area id of the point in the same lane, so points can be filtered
        /// to the citizen's area.
        /// </summary>
        [System.Serializable]
        internal struct PointOfInterest
        {
            public Entity               target;
            public int4                 pointsAreas;
            public float2x4             points;
        }
        
        [BurstCompile]
        internal partial struct BuildPointsOfInterestsJob : IJobEntityBatch
        {
            /// <summary>
            /// Written without synchronisation, which is why this job uses Schedule on one thread
            /// rather than ScheduleParallel.
            /// </summary>
            private NativeParallelHashMap<int, PointsOfInterest>  _pointsOfInterestRW;
            private NativeParallelHashMap<int, PointsOfInterest>  _sheltersRW;
            
            [ReadOnly]
            private ComponentTypeHandle<EnemyCitizenInterestPoint>     _enemyCitizenInterestPointHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<EnvironmentPrefab>             _environmentPrefabHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<LocalToWorld>                  _localToWorldHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<BuildingBase>                  _buildingBaseHandleRO;
            [ReadOnly]
            private EntityTypeHandle                                   _entityHandleRO;
            [ReadOnly]
            private GlobalMap                                          _globalMapEnemy;
            
            public static JobHandle Schedule(SystemBase system, EntityQuery query, JobHandle dependency, GlobalMap globalMapEnemy,
                                             NativeParallelHashMap<int, PointsOfInterest> pointsOfInterest, NativeParallelHashMap<int, PointsOfInterest> shelters)
            {
                dependency = new BuildPointsOfInterestsJob
                             {
                                     _pointsOfInterestRW = pointsOfInterest,
                                     _sheltersRW = shelters,
                                     _enemyCitizenInterestPointHandleRO = system.GetComponentTypeHandle<EnemyCitizenInterestPoint>(true),
                                     _environmentPrefabHandleRO = system.GetComponentTypeHandle<EnvironmentPrefab>(true),
                                     _localToWorldHandleRO = system.GetComponentTypeHandle<LocalToWorld>(true),
                                     _buildingBaseHandleRO = system.GetComponentTypeHandle<BuildingBase>(true),
                                     _entityHandleRO = system.GetEntityTypeHandle(),
                                     _globalMapEnemy = globalMapEnemy
                             }.Schedule(query, dependency);
                return dependency;
            }
            
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var chunkEntities                    = batchInChunk.GetNativeArray(_entityHandleRO);
                var chunkLocalToWorld                = batchInChunk.GetNativeArray(_localToWorldHandleRO);
                var chunkBuildingBase                = batchInChunk.GetNativeArray(_buildingBaseHandleRO);
                var chunkEnvironmentPrefab           = batchInChunk.GetNativeArray(_environmentPrefabHandleRO);
                var chunkEnemyCitizenInterestPoint   = batchInChunk.GetNativeArray(_enemyCitizenInterestPointHandleRO);
                
                bool isPrefab = batchInChunk.Has(_buildingBaseHandleRO);
                var cellSizeHalf = _globalMapEnemy.CellSizeHalf;
                
                for (int i = 0; i < chunkEnemyCitizenInterestPoint.Length; i++)
                {
                    int4 bounds;
                    // Building bounds are already integers. Environment bounds are rounded to
                    // integers before the edge points are queried from the global map.
                    if (isPrefab)
                    {
                        bounds = chunkBuildingBase[i].currentMapWorldBounds;
                    }
                    else
                    {
                        var lt = chunkLocalToWorld[i];
                        var envPrefab = chunkEnvironmentPrefab[i].value.Value;
                        bounds = (int4)math.round(lt.Value.WorldToWorldBound(envPrefab.cellSize * cellSizeHalf));
                    }

                    var interestPoint = chunkEnemyCitizenInterestPoint[i];
                    // Returns four candidate points with their area ids. The other out value is
                    // discarded.
                    _globalMapEnemy.GetBuildingEdgePoints(bounds, out var points, out _, out var areas, -1);
                    // Every point goes into key 0, and into its own group when that is nonzero;
                    // shelters go into the shelter maps the same way. This mirrors the counting in
                    // PreparePointsOfInterestsJob, so the capacities fit exactly.
                    AddPointOfInterest(0, interestPoint.data.Value.weight, points, areas, chunkEntities[i], _pointsOfInterestRW);

                    if (interestPoint.spawnGroup != 0)
                    {
                        AddPointOfInterest(interestPoint.spawnGroup, interestPoint.data.Value.weight, points, areas, chunkEntities[i], _pointsOfInterestRW);
                    }

                    if (interestPoint.data.Value.isShelter)
                    {
                        AddPointOfInterest(0, interestPoint.data.Value.weight, points, areas, chunkEntities[i], _sheltersRW);
                        
                        if (interestPoint.spawnGroup != 0)
                        {
                            AddPointOfInterest(interestPoint.spawnGroup, interestPoint.data.Value.weight, points, areas, chunkEntities[i], _sheltersRW);
                        }
                    }
                }
            }

            /// <summary>
            /// Reads the group entry, which the resize job has already created, appends the point
            /// and its weight in matching slots, and writes the struct copy back so the new lengths
            /// and weightSum are kept.
            /// </summary>
            private void AddPointOfInterest(int spawnGroup, float weight, float2x4 freePoints, int4 areas, Entity target, NativeParallelHashMap<int, PointsOfInterest> data)
            {
                var pointOfInterest = data[spawnGroup];
                pointOfInterest.points.AddNoResize(new PointOfInterest
                                                   {
                                                           points = freePoints,
                                                           pointsAreas = areas,
                                                           target = target
                                                   });
                pointOfInterest.weights.AddNoResize(weight);
                pointOfInterest.weightSum += weight;
                data[spawnGroup] = pointOfInterest;
            }
            
            
        }
    }
}
