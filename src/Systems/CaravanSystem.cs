/*
 * Moves caravan agents along ordered waypoint routes. On start it builds a map from waypoint group
 * id to that group's waypoints, either from scene waypoint entities or from saved records via
 * LoadWaypoints, and publishes it through a waypoints singleton. SaveWaypoints flattens the map
 * back into records. Each update schedules a parallel Burst job that makes each caravan wait out a
 * switch cooldown, advance once its waypoint is reached, or request a path to it. OnDestroy frees
 * the lists and the map.
 */
using UnityEngine;
using Unity.Mathematics;
using Unity.Burst;
using Unity.Transforms;
using Unity.Entities;
using Unity.Jobs;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using System.Collections.Generic;
using System.Linq;

namespace Systems
{
    public partial class CaravanSystem : SystemBaseSimulation
    {
        EntityQuery _caravanQuery;
        EntityQuery _waypointsQuery;

        /// <summary>
        /// Group id to that group's waypoints in visiting order; the map and every list in it are
        /// persistent allocations released in OnDestroy.
        /// </summary>
        NativeParallelHashMap<int, UnsafeList<Utility.WaypointData>> _waypoints;

        [Attributes.ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            RequireSingletonForUpdate<Components.SingletonComponents.GameRunningSingleton>();
            RequireSingletonForUpdate<Components.SingletonComponents.CurrentSettingsSingleton>();
            
            _caravanQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<Components.Caravan>(), ComponentType.ReadOnly<Components.Navigation.AgentTarget>(), ComponentType.ReadOnly<Components.Navigation.AgentStatus>() },
                None = new ComponentType[] { ComponentType.ReadOnly<Components.RawComponents.Dead>(), ComponentType.ReadOnly<Components.RawComponents.DelayedDestroy>() },
            });

            _waypointsQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<Components.GenericWaypoint>(), },
            });
        }

        [Attributes.ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            // newGame is true when no GenericWaypoint entities exist, and alreadyLoaded is true
            // once the waypoints singleton exists, as after LoadWaypoints.
            var newGame = _waypointsQuery.IsEmptyIgnoreFilter;
            var alreadyLoaded = HasSingleton<GenericWaypointsSingleton>();

            // With no waypoint entities and nothing loaded there is no route data, so the system
            // disables itself, though it still gets an empty map and a singleton below.
            if (newGame && !alreadyLoaded)
            {
                Enabled = false;
            }

            if (!newGame && !alreadyLoaded)
            {
                InitializeNewGameWaypoints();
            }
            else if (newGame && !alreadyLoaded)
            {
                _waypoints = new NativeParallelHashMap<int, UnsafeList<Utility.WaypointData>>(1, Allocator.Persistent);
            }

            // Skipped when the singleton already exists, so loading saved waypoints and then
            // starting to run does not create a second one.
            if (!alreadyLoaded)
            {
                InitializeWaypointsSingleton();
            }
        }

        /// <summary>
        /// Runs on the main thread. Waypoints are first keyed by (groupId, index) and the keys
        /// sorted, so each group's list fills in index order whatever the entity order: keys (2,0),
        /// (1,1), (1,0) sort to (1,0), (1,1), (2,0), giving group 1 [index 0, index 1] and group 2
        /// [index 0].
        /// </summary>
        void InitializeNewGameWaypoints()
        {
            var size = _waypointsQuery.CalculateEntityCountWithoutFiltering();
            _waypoints = new NativeParallelHashMap<int, UnsafeList<Utility.WaypointData>>(size, Allocator.Persistent);

            var waypoints = _waypoints;
            var waypointEntities = _waypointsQuery.ToEntityArray(Allocator.Temp);

            Job.WithCode(() =>
            {
                var waypointsByKey = new NativeParallelHashMap<int2, Utility.WaypointData>(size, Allocator.Temp);

                for (int i = 0; i < waypointEntities.Length; i++)
                {
                    var entity = waypointEntities[i];
                    var waypoint = GetComponent<Components.GenericWaypoint>(entity);
                    var position = GetComponent<Translation>(entity).Value.xz;
                    var data = new Utility.WaypointData(waypoint, position);

                    waypointsByKey.Add(new int2(waypoint.groupId, waypoint.index), data);
                }

                var keys = waypointsByKey.GetKeyArray(Allocator.Temp);
                keys.Sort(new WaypointsComparer());

                for (int i = 0; i < keys.Length; i++)
                {
                    var key = keys[i];

                    if (!waypoints.ContainsKey(key.x))
                    {
                        // A new group's list starts with capacity 1 and grows as waypoints are
                        // appended.
                        waypoints.Add(key.x, new UnsafeList<Utility.WaypointData>(1, Allocator.Persistent));
                    }

                    // UnsafeList is a struct, so the map hands back a copy; after Add the copy
                    // must be written back, or the stored entry keeps its old length and buffer.
                    var list = waypoints[key.x];
                    var data = waypointsByKey[key];
                    list.Add(ref data);
                    waypoints[key.x] = list;
                }
            }).Run();
        }

        /// <summary>
        /// Appends each record to its group's list in array order, which preserves each group's
        /// order when reading what SaveWaypoints wrote. A null or empty array yields an empty map
        /// with capacity 1, and the singleton is published in both cases.
        /// </summary>
        public void LoadWaypoints(Utility.WaypointSaveData[] waypointsData)
        {
            if (waypointsData == null || waypointsData.Length == 0)
            {
                _waypoints = new NativeParallelHashMap<int, UnsafeList<Utility.WaypointData>>(1, Allocator.Persistent);
            }
            else
            {
                _waypoints = new NativeParallelHashMap<int, UnsafeList<Utility.WaypointData>>(waypointsData.Length, Allocator.Persistent);

                for (int i = 0; i < waypointsData.Length; i++)
                {
                    var data = waypointsData[i];

                    if (!_waypoints.ContainsKey(data.groupId))
                    {
                        _waypoints.Add(data.groupId, new UnsafeList<Utility.WaypointData>(1, Allocator.Persistent));
                    }

                    var list = _waypoints[data.groupId];
                    list.Add(ref data.data);
                    _waypoints[data.groupId] = list;
                }
            }

            InitializeWaypointsSingleton();
        }

        void InitializeWaypointsSingleton()
        {
            // The singleton holds the same native map handle, so it shares storage with
            // _waypoints.
            var entity = EntityManager.CreateEntity(typeof(GenericWaypointsSingleton));
            EntityManager.SetComponentData(entity, new GenericWaypointsSingleton() { waypoints = _waypoints });
        }

        /// <summary>
        /// Emits one record per waypoint, tagged with its group id, keeping each group's list
        /// order. Returns null when the map was never created or has no groups, which LoadWaypoints
        /// treats as empty.
        /// </summary>
        public Utility.WaypointSaveData[] SaveWaypoints()
        {
            if (!_waypoints.IsCreated || _waypoints.Count() == 0)
                return null;

            List<Utility.WaypointSaveData> savedData = new List<Utility.WaypointSaveData>();

            foreach (var waypoint in _waypoints)
            {
                var groupWaypoints = waypoint.Value;
                for (int i = 0; i < groupWaypoints.Length; i++)
                {
                    savedData.Add(new Utility.WaypointSaveData
                    {
                        groupId = waypoint.Key,
                        data = groupWaypoints[i]
                    });
                }
            }

            return savedData.ToArray();
        }

        [Attributes.ExcludeFromDocs]
        protected override void OnDestroy()
        {
            if (!Enabled)
            {
                Enabled = true;
            }

            if (!_waypoints.IsCreated)
                return;

            // Each group's UnsafeList owns its own persistent buffer, so each is disposed before
            // the map that holds it.
            var keys = _waypoints.GetKeyArray(Allocator.Temp);

            for (int i = 0; i < keys.Length; i++)
            {
                var key = keys[i];
                _waypoints.TryGetValue(key, out UnsafeList<Utility.WaypointData> arr);
                arr.Dispose();
            }

            _waypoints.Dispose();
        }

        [Attributes.ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            if (!Enabled)
                return;

            Dependency = CaravanSimulationJob.ScheduleParallel(this, _caravanQuery, Dependency, _waypoints);
        }

        /// <summary>
        /// Orders (groupId, index) pairs by group first, then by index: (1,5) comes before (2,0),
        /// and (1,0) before (1,1).
        /// </summary>
        struct WaypointsComparer : IComparer<int2>
        {
            public int Compare(int2 a, int2 b)
            {
                var result = a.x.CompareTo(b.x);

                return result == 0 ? a.y.CompareTo(b.y) : result;
            }
        }

        [BurstCompile]
        internal partial struct CaravanSimulationJob : IJobEntityBatch
        {
            ComponentTypeHandle<Components.Caravan> _caravanHandleRW;
            ComponentTypeHandle<Components.Navigation.AgentStatus> _agentStatusHandleRW;
            ComponentTypeHandle<Components.Navigation.AgentTarget> _agentTargetHandleRW;

            [ReadOnly]
            ComponentTypeHandle<Translation> _translationHandleRO;
            [ReadOnly]
            ComponentTypeHandle<Components.Enemy> _enemyHandleRO;

            [ReadOnly]
            NativeParallelHashMap<int, UnsafeList<Utility.WaypointData>> _waypoints;
            [ReadOnly]
            Utility.NativeContainers.GlobalMap _globalMapEnemyRO;
            [ReadOnly]
            Utility.NativeContainers.GlobalMap _globalMapFriendlyRO;
            EntityCommandBuffer.ParallelWriter _changeBuffer;

            Components.Navigation _navigationUtility;
            ThreadRandom _random;

            float _deltaTime;

            /// <summary>
            /// Merges the read dependencies of both shared global maps before scheduling.
            /// Afterwards it registers the job's handle as a reader of both maps, so the
            /// shared-container bookkeeping covers this job's reads.
            /// </summary>
            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, JobHandle dependency, NativeParallelHashMap<int, UnsafeList<Utility.WaypointData>> waypoints)
            {
                var navigationUtility = Components.Navigation.Initialize(system);
                var globalMapEnemy = Utility.SharedNativeContainersUtility.GetContainer<Utility.NativeContainers.GlobalMap, Components.SharedContainerSingletons.GlobalMapEnemySingleton>(system);
                var globalMapFriendly = Utility.SharedNativeContainersUtility.GetContainer<Utility.NativeContainers.GlobalMap, Components.SharedContainerSingletons.GlobalMapFriendlySingleton>(system);

                dependency = Utility.SharedNativeContainersUtility.GetReadDependency<Components.SharedContainerSingletons.GlobalMapFriendlySingleton>(system, dependency);
                dependency = Utility.SharedNativeContainersUtility.GetReadDependency<Components.SharedContainerSingletons.GlobalMapEnemySingleton>(system, dependency);

                dependency = new CaravanSimulationJob
                {
                    _caravanHandleRW = system.GetComponentTypeHandle<Components.Caravan>(false),
                    _agentStatusHandleRW = system.GetComponentTypeHandle<Components.Navigation.AgentStatus>(false),
                    _agentTargetHandleRW = system.GetComponentTypeHandle<Components.Navigation.AgentTarget>(false),
                    _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                    _enemyHandleRO = system.GetComponentTypeHandle<Components.Enemy>(true),
                    _globalMapEnemyRO = globalMapEnemy,
                    _globalMapFriendlyRO = globalMapFriendly,
                    _navigationUtility = navigationUtility,
                    _waypoints = waypoints,
                    _random = system.GetSingleton<ThreadRandomSingleton>().Random,
                    _deltaTime = system.Time.DeltaTime,
                }.ScheduleParallel(query, dependency);

                Utility.SharedNativeContainersUtility.AddReadDependency<Components.SharedContainerSingletons.GlobalMapFriendlySingleton>(system, dependency);
                Utility.SharedNativeContainersUtility.AddReadDependency<Components.SharedContainerSingletons.GlobalMapEnemySingleton>(system, dependency);
                return dependency;
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                ref var random = ref _random.GetRandomRef();

                var caravans = batchInChunk.GetNativeArray(_caravanHandleRW);
                var agentStatuses = batchInChunk.GetNativeArray(_agentStatusHandleRW);
                var agentTargets = batchInChunk.GetNativeArray(_agentTargetHandleRW);
                var positions = batchInChunk.GetNativeArray(_translationHandleRO);

                // Enemy presence is per chunk, so all caravans in one chunk read the same team's
                // global map.
                var isEnemy = batchInChunk.Has(_enemyHandleRO);
                var globalMap = isEnemy ? _globalMapEnemyRO : _globalMapFriendlyRO;

                for (int i = 0; i < caravans.Length; ++i)
                {
                    var caravan = caravans[i];
                    var agentStatus = agentStatuses[i];
                    var agentTarget = agentTargets[i];

                    ProcessCaravan(ref caravan, ref agentStatus, ref agentTarget, ref random, positions[i].Value.xz, isEnemy, globalMap);

                    // The values were copied out of the chunk arrays, so they must be stored back
                    // for the changes to persist.
                    caravans[i] = caravan;
                    agentStatuses[i] = agentStatus;
                    agentTargets[i] = agentTarget;
                }
            }

            /// <summary>
            /// Returns early when the index is past the end of the group's list, which means the
            /// route is finished. It also returns early while the caravan stands with cooldown
            /// left, decrementing the cooldown, or when its position lies in no map area. Otherwise
            /// it either advances to the next waypoint or requests a path.
            /// </summary>
            private void ProcessCaravan(ref Components.Caravan c, ref Components.Navigation.AgentStatus agentStatus, ref Components.Navigation.AgentTarget agentTarget, ref Unity.Mathematics.Random random, float2 position, bool isEnemy, Utility.NativeContainers.GlobalMap globalMap)
            {
                var waypointList = _waypoints[c.data.Value.waypointGroupId];

                if (waypointList.Length <= c.currentWaypointIndex)
                    return;

                if (agentStatus.Standing && c.currentWaypointSwitchCooldown > 0)
                {
                    c.currentWaypointSwitchCooldown -= _deltaTime;
                    return;
                }

                var waypointData = waypointList[c.currentWaypointIndex];
                var targetPos = waypointData.position;

                // Keeps the waypoint's own position, because targetPos may be replaced by a free
                // position below.
                var saveTargetPos = targetPos;

                var currentAreaId = globalMap.GetAreaIdByPosition(position);
                var targetAreaIndex = globalMap.GetAreaIdByPosition(targetPos);

                var finalTargetAreaIndex = targetAreaIndex;

                if (currentAreaId < 0)
                {
                    return;
                }
                else if (globalMap.GetFirstFreePosition(targetPos, out var pos, currentAreaId))
                {
                    targetPos = pos;
                    targetAreaIndex = globalMap.GetAreaIdByPosition(targetPos);
                }

                // A squared distance under 2 means within about 1.41 units: a caravan at (0,0) has
                // reached (1,0) (squared distance 1) but not (1,1) (exactly 2).
                if (math.distancesq(position, targetPos) < 2)
                {
                    // A substitute goal counts as reached only when the waypoint's area id is 0 or
                    // below or the waypoint itself is within squared distance 2; otherwise the
                    // caravan does not advance yet.
                    if (finalTargetAreaIndex > 0 && math.distancesq(position, saveTargetPos) > 2)
                        return;

                    // The wait is drawn from the caravan data's cooldown range, x as minimum and y
                    // as maximum; after the last waypoint the early return at the top stops
                    // further work.
                    c.currentWaypointSwitchCooldown = random.NextFloat(c.data.Value.waypointSwitchCooldownRange.x, c.data.Value.waypointSwitchCooldownRange.y);

                    c.currentWaypointIndex += 1;
                }
                else if (!agentStatus.RequestInProgress && agentStatus.CurrentStatus != Utility.EnumsStorage.PathRequestStatus.PathReady && targetAreaIndex == currentAreaId)
                {
                    _navigationUtility.Request(targetPos, ref agentTarget, ref agentStatus);
                }
            }
        }
    }
}
