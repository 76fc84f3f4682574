/*
 * Manages the lifetime of the game's shared native-container singletons.
 * InitializeCacheSharedContainers builds five containers sized from spaceSize and ceilSize and
 * registers each through SharedNativeContainersUtility. DestroySharedContainers tears down
 * whichever of nine container singletons currently exist. The system runs only once six of these
 * singletons are present, and then, early in each frame, completes pending dependencies on five of
 * them. Both static helpers take any SystemBase and work through that system's EntityManager.
 */
using Unity.Entities;
using Unity.Mathematics;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using Utility;
using Utility.NativeContainers;

namespace Systems
{
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public class SharedContainersSystem : SystemBaseSimulation
    {
        /// <summary>
        /// spaceSize goes to all four cache containers, while ceilSize goes only to the unit and
        /// building caches.
        /// </summary>
        public static void InitializeCacheSharedContainers(SystemBase system, int spaceSize, int ceilSize, int groupIdValue, int2 formationFactorValue)
        {
            var entityManager = system.EntityManager;

            // Each capacity field repeats the first constructor argument of its container: 64 for
            // the unit, nav obstacle and ray obstacle caches, and 100 for buildings.
            var unitCacheSingleton = new UnitCacheSingleton
            {
                capacity = 64,
                Container = new UnitCacheContainer(64, spaceSize, ceilSize)
            };

            var navCacheSingleton = new NavObstacleCacheSingleton
            {
                capacity = 64,
                Container = new NavObstacleCacheContainer(64, spaceSize)
            };

            var rayCacheSingleton = new RayObstacleCacheSingleton
            {
                capacity = 64,
                Container = new RayObstacleCacheContainer(64, spaceSize)
            };

            var buildingCacheSingleton = new BuildingCacheSingleton
            {
                capacity = 100,
                Container = new BuildingCacheContainer(100, spaceSize, ceilSize),
            };

            // The resource stat container is built with an argument of 1 and carries no capacity
            // field.
            var resourceStatSingleton = new ResourceStatSingleton
            {
                Container = new ResourceStatContainer(1)
            };

            // Each call pairs a container type with the singleton type that holds it, the same
            // pairing DestroySharedContainers uses to release it.
            SharedNativeContainersUtility.CreateSharedContainer<UnitCacheContainer, UnitCacheSingleton>(entityManager, unitCacheSingleton);
            SharedNativeContainersUtility.CreateSharedContainer<NavObstacleCacheContainer, NavObstacleCacheSingleton>(entityManager, navCacheSingleton);
            SharedNativeContainersUtility.CreateSharedContainer<RayObstacleCacheContainer, RayObstacleCacheSingleton>(entityManager, rayCacheSingleton);
            SharedNativeContainersUtility.CreateSharedContainer<BuildingCacheContainer, BuildingCacheSingleton>(entityManager, buildingCacheSingleton);
            SharedNativeContainersUtility.CreateSharedContainer<ResourceStatContainer, ResourceStatSingleton>(entityManager, resourceStatSingleton);
        }

        /// <summary>
        /// Each destroy is guarded by HasSingleton, so the method can run when only some containers
        /// exist. Four of the nine types are not created by the initializer above: formation
        /// environment, mana counter, research and permanent modifiers.
        /// </summary>
        public static void DestroySharedContainers(SystemBase system)
        {
            var entityManager = system.EntityManager;

            if (system.HasSingleton<UnitCacheSingleton>())
                SharedNativeContainersUtility.DestroySharedContainer<UnitCacheContainer, UnitCacheSingleton>(entityManager);

            if (system.HasSingleton<NavObstacleCacheSingleton>())
                SharedNativeContainersUtility.DestroySharedContainer<NavObstacleCacheContainer, NavObstacleCacheSingleton>(entityManager);

            if (system.HasSingleton<RayObstacleCacheSingleton>())
                SharedNativeContainersUtility.DestroySharedContainer<RayObstacleCacheContainer, RayObstacleCacheSingleton>(entityManager);

            if (system.HasSingleton<BuildingCacheSingleton>())
                SharedNativeContainersUtility.DestroySharedContainer<BuildingCacheContainer, BuildingCacheSingleton>(entityManager);
            
            if (system.HasSingleton<FormationEnvironmentSingleton>())
                SharedNativeContainersUtility.DestroySharedContainer<FormationEnvironmentContainer, FormationEnvironmentSingleton>(entityManager);
            
            if (system.HasSingleton<ManaCounterSingleton>())
                SharedNativeContainersUtility.DestroySharedContainer<ManaCounterContainer, ManaCounterSingleton>(entityManager);

            if (system.HasSingleton<ResourceStatSingleton>())
                SharedNativeContainersUtility.DestroySharedContainer<ResourceStatContainer, ResourceStatSingleton>(entityManager);
            
            if (system.HasSingleton<ResearchContainerSingleton>())
                SharedNativeContainersUtility.DestroySharedContainer<ResearchContainer, ResearchContainerSingleton>(entityManager);
            
            if (system.HasSingleton<PermanentModifiersSingleton>())
                SharedNativeContainersUtility.DestroySharedContainer<PermanentModifiers, PermanentModifiersSingleton>(entityManager);
        }

        protected override void OnCreateSimulation()
        {
            // Update waits for all six. The resource stat singleton is required here but is not
            // touched in OnUpdateSimulation.
            RequireSingletonForUpdate<UnitCacheSingleton>();
            RequireSingletonForUpdate<BuildingCacheSingleton>();
            RequireSingletonForUpdate<NavObstacleCacheSingleton>();
            RequireSingletonForUpdate<RayObstacleCacheSingleton>();
            RequireSingletonForUpdate<GlobalMapFriendlySingleton>();
            RequireSingletonForUpdate<ResourceStatSingleton>();
        }

        protected override void OnUpdateSimulation()
        {
            // Each frame, during initialization, calls CompleteDependencies on five singletons in
            // a fixed order: unit, building, nav obstacle, ray obstacle, then global map friendly.
            this.GetSingleton<UnitCacheSingleton>()
                .CompleteDependencies();
            
            this.GetSingleton<BuildingCacheSingleton>()
                .CompleteDependencies();
            
            this.GetSingleton<NavObstacleCacheSingleton>()
                .CompleteDependencies();
            
            this.GetSingleton<RayObstacleCacheSingleton>()
                .CompleteDependencies();
            
            this.GetSingleton<GlobalMapFriendlySingleton>()
                .CompleteDependencies();
        }
    }
}
