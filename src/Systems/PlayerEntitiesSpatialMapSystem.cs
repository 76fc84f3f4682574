/*
 * Keeps two shared spatial search maps up to date each simulation frame: one of player units and
 * citizens, one of player buildings. OnCreateSimulation builds the two entity queries, wraps each
 * in SpatialMapUtilityData and creates a singleton for each map. OnStartRunning initializes both
 * maps at a fixed resolution. Each update takes the write dependency of both singletons, schedules
 * the populate jobs on it, and registers the resulting handle back so other systems reading the
 * maps wait for it. OnDestroy releases the singletons and the utility data.
 */
using Components.SingletonComponents;
using Unity.Entities;
using Utility;

namespace Systems
{
    [UpdateInGroup(typeof(SimulationSystemGroup), OrderFirst = true)]
    [UpdateAfter(typeof(BeginSimulationEntityCommandBufferSystem))]
    [UpdateBefore(typeof(SpaceCacheSystem))]
    public class PlayerEntitiesSpatialMapSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Passed to LazyInitialize of both maps in OnStartRunning, so units and buildings share
        /// one resolution.
        /// </summary>
        private const int SEARCH_RESOLUTION = 20;

        private EntityQuery _playerUnitsQuery;
        private EntityQuery _playerBuildingsQuery;

        /// <summary>
        /// Built from the matching query in OnCreateSimulation, handed to the populate calls each
        /// update and disposed in OnDestroy.
        /// </summary>
        private SpatialMapUtilityData _playerUnitsMapUtility;
        private SpatialMapUtilityData _playerBuildingsMapUtility;

        [Attributes.ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // An entity qualifies through Translation plus either Unit or Citizen. Any one of the
            // None components drops it, so a Citizen that gains IsInside leaves the units map on
            // the next populate.
            var playerUnitsQueryDesc = new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<Unity.Transforms.Translation>(),
                },
                Any = new[]
                {
                    ComponentType.ReadOnly<Components.Unit>(),
                    ComponentType.ReadOnly<Components.Citizen>(),
                },
                None = new[]
                {
                    ComponentType.ReadOnly<Components.RawComponents.Dead>(),
                    ComponentType.ReadOnly<Components.Enemy>(),
                    ComponentType.ReadOnly<Components.IsInside>(),
                    ComponentType.ReadOnly<Components.RawComponents.GhostCitizen>(),
                    ComponentType.ReadOnly<Components.RawComponents.ExplodedInFly>(),
                    ComponentType.ReadOnly<Components.RawComponents.DelayedDestroy>(),
                }
            };

            // Buildings are kept out while they are enemy-owned, scheduled for destruction or
            // marked as the current building for construction.
            var playerBuildingsQueryDesc = new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<Components.BuildingBase>(),
                    ComponentType.ReadOnly<Unity.Transforms.Translation>(),
                },
                None = new[]
                {
                    ComponentType.ReadOnly<Components.Enemy>(),
                    ComponentType.ReadOnly<Components.RawComponents.DelayedDestroy>(),
                    ComponentType.ReadOnly<Components.RawComponents.BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<Components.RawComponents.CurrentBuildingForConstruction>(),
                }
            };

            _playerUnitsQuery = GetEntityQuery(playerUnitsQueryDesc);
            _playerBuildingsQuery = GetEntityQuery(playerBuildingsQueryDesc);

            _playerUnitsMapUtility = SpatialMapUtilityData.Initialize(_playerUnitsQuery);
            _playerBuildingsMapUtility = SpatialMapUtilityData.Initialize(_playerBuildingsQuery);

            // Each map lives in its own singleton so other systems can fetch it by singleton type.
            // OnDestroy removes both again.
            SharedNativeContainersUtility.CreateSharedContainer<SpatialSearchMap, PlayerUnitsSpatialMapSingleton>(EntityManager, new SpatialSearchMap());
            SharedNativeContainersUtility.CreateSharedContainer<SpatialSearchMap, PlayerBuildingsSpatialMapSingleton>(EntityManager, new SpatialSearchMap());

            RequireSingletonForUpdate<Components.SingletonComponents.GameRunningSingleton>();
            RequireSingletonForUpdate<Components.SingletonComponents.CurrentSettingsSingleton>();
            // A query built from two descriptions matches entities that fit either one. Together
            // with the two singletons, the system therefore updates only while at least one player
            // unit or player building exists.
            RequireForUpdate(GetEntityQuery(playerUnitsQueryDesc, playerBuildingsQueryDesc));
        }

        [Attributes.ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            // Only the units singleton is checked, yet both maps are touched after it. The two
            // singletons are created together in OnCreateSimulation.
            if (!HasSingleton<PlayerUnitsSpatialMapSingleton>())
                return;

            GetSingleton<PlayerUnitsSpatialMapSingleton>().Container.LazyInitialize(this, SEARCH_RESOLUTION);
            GetSingleton<PlayerBuildingsSpatialMapSingleton>().Container.LazyInitialize(this, SEARCH_RESOLUTION);
        }

        [Attributes.ExcludeFromDocs]
        protected override void OnDestroy()
        {
            // Each singleton is checked separately, so teardown still works when only one of them
            // exists.
            if (HasSingleton<PlayerUnitsSpatialMapSingleton>())
                SharedNativeContainersUtility.DestroySharedContainer<SpatialSearchMap, PlayerUnitsSpatialMapSingleton>(EntityManager);

            if (HasSingleton<PlayerBuildingsSpatialMapSingleton>())
                SharedNativeContainersUtility.DestroySharedContainer<SpatialSearchMap, PlayerBuildingsSpatialMapSingleton>(EntityManager);

            _playerUnitsMapUtility.SafeDispose();
            _playerBuildingsMapUtility.SafeDispose();
        }

        [Attributes.ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            if (!HasSingleton<PlayerUnitsSpatialMapSingleton>())
                return;

            var _enemyUnitsSearchMap = SharedNativeContainersUtility.GetContainer<SpatialSearchMap, PlayerUnitsSpatialMapSingleton>(this);
            var _enemyBuildingsSearchMap = SharedNativeContainersUtility.GetContainer<SpatialSearchMap, PlayerBuildingsSpatialMapSingleton>(this);

            // Chains onto jobs already registered against each map, so rewriting a map cannot
            // overlap with a job still reading it.
            Dependency = SharedNativeContainersUtility.GetWriteDependency<PlayerUnitsSpatialMapSingleton>(this, Dependency);
            Dependency = SharedNativeContainersUtility.GetWriteDependency<PlayerBuildingsSpatialMapSingleton>(this, Dependency);

            // Units and buildings go through different populate routines. LastSystemVersion is
            // passed so that each populate call can compare against the version from this system's
            // previous update.
            Dependency = _enemyUnitsSearchMap.PopulateSpatialMapDeferredPointParallel(this, Dependency, LastSystemVersion, _playerUnitsMapUtility);
            Dependency = _enemyBuildingsSearchMap.PopulateSpatialMapBuildings(this, Dependency, LastSystemVersion, _playerBuildingsMapUtility);

            // Registers the final handle, which covers both populate jobs, so later readers of
            // either singleton wait for the rewrite.
            SharedNativeContainersUtility.AddWriteDependency<PlayerUnitsSpatialMapSingleton>(this, Dependency);
            SharedNativeContainersUtility.AddWriteDependency<PlayerBuildingsSpatialMapSingleton>(this, Dependency);
        }
    }
}
