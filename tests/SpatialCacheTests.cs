using System.Linq;
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SystemStateComponents;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using Utility.NativeContainers;
using Xunit;

namespace Tests
{
    // 3.16 Spatial caches: each unit on the map is entered in the unit cache and the cell layout of its position (what
    // target search, collisions and the minimap read), marked as an enemy or not, and leaves both when it dies.
    public class SpatialCacheTests : RunningMatchTest
    {
        private UnitCacheContainer Cache => EntityManager.CreateEntityQuery(typeof(UnitCacheSingleton)).GetSingleton<UnitCacheSingleton>().Container;

        private bool InItsCell(Entity unit, UnitCacheState state) =>
            Cache.UniformLayout.AsNativeArray(Cache.UnitSpace.WorldToIndex(EntityManager.GetComponentData<Translation>(unit).Value.xz)).Contains(state.cacheIndex);

        [Fact]
        public void TheGarrisonAndTheWaveAreCachedAsFriendsAndEnemiesAndTheDeadLeave()
        {
            StartMatch();
            // The garrison on the ground (the archers on the tower are out of the ground's cache).
            var garrison = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<UnitBase>(), ComponentType.Exclude<UnitOnTower>())
                .ToEntityArray(Allocator.Temp).ToArray();
            Assert.NotEmpty(garrison);
            foreach (var unit in garrison)
            {
                var state = EntityManager.GetComponentData<UnitCacheState>(unit);
                Assert.False(state.isEnemy);
                Assert.Equal(unit, Cache.Cache[state.cacheIndex]);
                Assert.True(InItsCell(unit, state));
            }

            Play();
            var enemies = EntityManager.CreateEntityQuery(typeof(Enemy), typeof(UnitBase));
            RunUntil(() => !enemies.IsEmpty, 60, "the wave");
            var enemy = enemies.ToEntityArray(Allocator.Temp)[0];
            // It comes in from beyond the map's edge.
            RunUntil(() => EntityManager.HasComponent<UnitCacheState>(enemy), 60, "the enemy on the map");
            var cached = EntityManager.GetComponentData<UnitCacheState>(enemy);
            Assert.True(cached.isEnemy);
            Assert.Equal(enemy, Cache.Cache[cached.cacheIndex]);

            RunUntil(() => EntityManager.HasComponent<Dead>(enemy), 60, "the garrison to kill an enemy");
            RunFrames(4);
            Assert.False(EntityManager.HasComponent<UnitCacheState>(enemy));
            Assert.False(Cache.Cache.HasItem(cached.cacheIndex) && Cache.Cache[cached.cacheIndex] == enemy);
            Assert.DoesNotContain(cached.cacheIndex, Cache.UniformLayout.AsNativeArray(Cache.UnitSpace.WorldToIndex(EntityManager.GetComponentData<Translation>(enemy).Value.xz)).ToArray());
        }
    }
}
