/*
 * Tracks buildings under construction, upgrade or repair on each simulation update, and keeps
 * references consistent when upgrading towers and merged walls are swapped for replacement
 * entities. OnUpdateSimulation chains jobs on Dependency in a fixed order. First it clears and
 * resizes the two persistent resolve maps. Then it runs ProcessConstructionChangesJob with those
 * maps and the research container's completed-building set. Only when entities in upgrade exist
 * does it consume the maps with UpgradeWallMergeResolveJob and UnitToTowerRemapJob. The consuming
 * jobs read both maps as an upgrading entity keyed to its replacement. The maps and the citizens
 * view utility live across updates and are released in OnDestroy.
 */
using System.Runtime.CompilerServices;
using Attributes;
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Systems.ComponentSystemGroups;
using Systems.WorkersDeliverySystems;
using Systems.WorkersDistribution;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;

// ReSharper disable once CheckNamespace
namespace Systems.ConstructionSystems
{
    [UpdateInGroup(typeof(ResourceDeliveryGroup))]
    [UpdateBefore(typeof(ResourceStacksSystem))]
    [UpdateAfter(typeof(WorkersDeliverySystem))]
    public partial class ConstructionProcessTrackSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Matches buildings that have health, transform and work-collector data, are in
        /// construction, upgrade or repair, and are not queued for destruction.
        /// </summary>
        EntityQuery _query;
        /// <summary>
        /// Its count sizes the tower resolve map and decides whether the unit remap job is
        /// scheduled.
        /// </summary>
        EntityQuery _upgradeTowersQuery;
        /// <summary>
        /// Its count sizes the wall resolve map and decides whether UpgradeWallMergeResolveJob is
        /// scheduled.
        /// </summary>
        EntityQuery _upgradeWallMergeQuery;
        /// <summary>
        /// Built once with Dust and ConstructionHelperRequest and passed to the construction job on
        /// every update.
        /// </summary>
        EntityArchetype _dustConstructionRequestArchetype;

        /// <summary>
        /// Created lazily on the first update rather than in OnCreateSimulation, so OnDestroy must
        /// check IsCreated before disposing it.
        /// </summary>
        CitizensViewUtility _citizensViewUtility;

        /// <summary>
        /// Maps an old tower entity to its replacement; UnitToTowerRemapJob reads it to retarget
        /// units, and it is emptied at the start of every update.
        /// </summary>
        NativeParallelHashMap<Entity, Entity> _towerUpgradeResolveMap;

        /// <summary>
        /// Maps an old wall entity to its replacement; UpgradeWallMergeResolveJob iterates it.
        /// </summary>
        NativeParallelHashMap<Entity, Entity> _wallMergeUpgradeResolveMap;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            _query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<Components.Health>(), ComponentType.ReadOnly<Rotation>(),
                    ComponentType.ReadOnly<HealthBase>(), ComponentType.ReadOnly<Translation>(),
                    ComponentType.ReadOnly<Orientation>(), ComponentType.ReadOnly<LocalToWorld>(),
                    ComponentType.ReadOnly<ConstructionWorkCollector>(),
                },
                Any = new ComponentType[]
                {
                    ComponentType.ReadOnly<InUpgrade>(), ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<InRepair>()
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<BuildingDestroyRequest>(), ComponentType.ReadOnly<DelayedDestroy>()
                }
            });

            _upgradeTowersQuery = GetEntityQuery(typeof(TowerPlace), typeof(InUpgrade));

            _upgradeWallMergeQuery = GetEntityQuery(typeof(WallMergeGroup), typeof(InUpgrade));

            _dustConstructionRequestArchetype = EntityManager.CreateArchetype(typeof(Dust),
                typeof(ConstructionHelperRequest));

            // Both maps start with capacity 1 and persistent allocation; ResetResolveMapsJob grows
            // them as needed and nothing shrinks them.
            _towerUpgradeResolveMap = new NativeParallelHashMap<Entity, Entity>(1, Allocator.Persistent);
            _wallMergeUpgradeResolveMap = new NativeParallelHashMap<Entity, Entity>(1, Allocator.Persistent);

            // The update runs only while at least one building matches _query and a
            // GameRunningSingleton exists.
            RequireForUpdate(_query);
            RequireSingletonForUpdate<GameRunningSingleton>();
        }


        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            if (_citizensViewUtility.IsCreated)
                _citizensViewUtility.Dispose();

            if (_towerUpgradeResolveMap.IsCreated)
                _towerUpgradeResolveMap.Dispose();

            if (_wallMergeUpgradeResolveMap.IsCreated)
                _wallMergeUpgradeResolveMap.Dispose();
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            var changeBuffer = ChangeCommandBuffer;
            var changeBufferParallel = ChangeCommandBuffer.AsParallelWriter();

            if (!_citizensViewUtility.IsCreated)
                _citizensViewUtility = CitizensViewUtility.Initialize(this);

            // These counts ignore query filters; they only size the maps and gate the follow-up
            // jobs, so they are taken on the main thread before anything is scheduled.
            int towerUpgradeCount = _upgradeTowersQuery.CalculateEntityCountWithoutFiltering();
            int wallMergeUpgradeCount = _upgradeWallMergeQuery.CalculateEntityCountWithoutFiltering();

            // The locals are struct copies of the same maps and share their storage, so the jobs
            // below all see one set of entries.
            var towerUpgradeResolveMap = _towerUpgradeResolveMap;
            var wallMergeUpgradeResolveMap = _wallMergeUpgradeResolveMap;

            // Scheduled first so the maps are empty before the construction job receives them; as
            // a job on Dependency it also waits for earlier jobs still reading the previous
            // update's entries.
            ScheduleResetResolveMaps(towerUpgradeCount, wallMergeUpgradeCount, towerUpgradeResolveMap,
                wallMergeUpgradeResolveMap);

            NativeParallelHashSet<int> completedBuildings = GetSingleton<ResearchContainerSingleton>().Container
                .CompleteBuildings;

            // The construction job receives the shared completed-buildings set, so Dependency is
            // combined with that container's write dependency before scheduling, and the resulting
            // handle is registered back afterwards to order other users of the container behind
            // it.
            Dependency = SharedNativeContainersUtility.GetWriteDependency<ResearchContainerSingleton>(this, Dependency);

            Dependency =
                ProcessConstructionChangesJob.Schedule(this, _query, completedBuildings,
                    _dustConstructionRequestArchetype,
                    _citizensViewUtility, towerUpgradeResolveMap, wallMergeUpgradeResolveMap,
                    Dependency, changeBuffer, DestroyCommandBuffer);

            SharedNativeContainersUtility.AddWriteDependency<ResearchContainerSingleton>(this, Dependency);

            // Skipped when no wall-merge entity is upgrading, since its map would have nothing to
            // resolve.
            if (wallMergeUpgradeCount > 0)
            {
                Dependency = UpgradeWallMergeResolveJob.Schedule(this,
                    wallMergeUpgradeResolveMap,
                    changeBuffer, DestroyCommandBuffer, Dependency);
            }

            // Likewise, no tower upgrades means no unit needs retargeting.
            if (towerUpgradeCount <= 0)
                return;

            ScheduleUnitToTowerRemap(changeBufferParallel, towerUpgradeResolveMap);
        }

        void ScheduleUnitToTowerRemap(EntityCommandBuffer.ParallelWriter changeBufferParallel,
            NativeParallelHashMap<Entity, Entity> towerUpgradeResolveMap)
        {
            // The cached type handle must be updated before each scheduling so it matches the
            // current world state.
            _unitToTowerTypeHandle.Update(this);

            var job = new UnitToTowerRemapJob()
            {
                changeBufferParallel = changeBufferParallel,
                towerUpgradeResolveMap = towerUpgradeResolveMap,
                entityTypeHandle = GetEntityTypeHandle(),
                unitToTowerTypeHandle = _unitToTowerTypeHandle,
            };

            // Runs in parallel over UnitToTower chunks; all changes go through the parallel
            // command buffer, so no component is written while the job runs.
            Dependency = job.ScheduleParallel(_unitToTowerRemapQuery, Dependency);
        }

        void ScheduleResetResolveMaps(int towerUpgradeCount, int wallMergeUpgradeCount,
            NativeParallelHashMap<Entity, Entity> towerUpgradeResolveMap,
            NativeParallelHashMap<Entity, Entity> wallMergeUpgradeResolveMap)
        {
            var job = new ResetResolveMapsJob()
            {
                towerUpgradeCount = towerUpgradeCount,
                wallMergeUpgradeCount = wallMergeUpgradeCount,
                towerUpgradeResolveMap = towerUpgradeResolveMap,
                wallMergeUpgradeResolveMap = wallMergeUpgradeResolveMap
            };

            Dependency = job.Schedule(Dependency);
        }

        EntityQuery _unitToTowerRemapQuery;

        ComponentTypeHandle<UnitToTower> _unitToTowerTypeHandle;
        /// <summary>
        /// Builds the query and the read-only type handle used by ScheduleUnitToTowerRemap; because
        /// the handle is cached here, it is updated before each use.
        /// </summary>
        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();

            _unitToTowerRemapQuery = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] { ComponentType.ReadOnly<UnitToTower>() },
                Any = new ComponentType[] { },
                None = new ComponentType[] { }
            });

            _unitToTowerTypeHandle =
                GetComponentTypeHandle<UnitToTower>(true);
        }

        [BurstCompile]
        internal partial struct UnitToTowerRemapJob : IJobEntityBatchWithIndex
        {
            public EntityCommandBuffer.ParallelWriter changeBufferParallel;

            [ReadOnly]
            public NativeParallelHashMap<Entity, Entity> towerUpgradeResolveMap;
            [ReadOnly] public EntityTypeHandle entityTypeHandle;
            [ReadOnly] public ComponentTypeHandle<UnitToTower> unitToTowerTypeHandle;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void RemapUnit(Entity e, int entityInQueryIndex,
                [NoAlias] in UnitToTower unitToTower)
            {
                // An empty map or a unit whose link is marked Removed produces no command.
                if (towerUpgradeResolveMap.IsEmpty || unitToTower.Removed)
                    return;

                // Only units whose Building was replaced get a command; for example, with the
                // entry towerA→towerB, a unit pointing at towerA points at towerB after playback,
                // while one pointing at towerC is left alone.
                if (towerUpgradeResolveMap.ContainsKey(unitToTower.Building))
                {
                    changeBufferParallel.SetComponent(entityInQueryIndex, e, new UnitToTower
                    {
                        Building = towerUpgradeResolveMap[unitToTower.Building]
                    });
                }
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var entities = chunk.GetNativeArray(entityTypeHandle);
                var unitToTowers = chunk.GetNativeArray(unitToTowerTypeHandle);

                var count = chunk.Count;

                for (int i = 0; i != count; i++)
                {
                    // The entity's index within the whole query is the sort key, so commands
                    // recorded from parallel chunks play back in a deterministic order.
                    int entityInQueryIndex = indexOfFirstEntityInQuery + i;
                    RemapUnit(entities[i], entityInQueryIndex, unitToTowers[i]);
                }
            }
        }

        [BurstCompile]
        struct ResetResolveMapsJob : IJob
        {
            /// <summary>
            /// The minimum capacity the tower map must reach before the construction job runs.
            /// </summary>
            public int towerUpgradeCount;

            public int wallMergeUpgradeCount;

            public NativeParallelHashMap<Entity, Entity> towerUpgradeResolveMap;

            public NativeParallelHashMap<Entity, Entity> wallMergeUpgradeResolveMap;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void ResetMaps()
            {
                // Clear keeps the allocation, so capacity only grows across updates; for example,
                // 5 upgrading towers raise capacity 1 to 5, and a later count of 3 leaves it at 5.
                towerUpgradeResolveMap.Clear();
                wallMergeUpgradeResolveMap.Clear();

                if (towerUpgradeResolveMap.Capacity < towerUpgradeCount)
                    towerUpgradeResolveMap.Capacity = towerUpgradeCount;

                if (wallMergeUpgradeResolveMap.Capacity < wallMergeUpgradeCount)
                    wallMergeUpgradeResolveMap.Capacity = wallMergeUpgradeCount;
            }

            public void Execute()
            {
                ResetMaps();
            }
        }
    }
}
