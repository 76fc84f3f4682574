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
            // The wave comes in from beyond the map's edge.
            RunUntil(() => enemies.ToEntityArray(Allocator.Temp).ToArray().Any(e => EntityManager.HasComponent<UnitCacheState>(e)), 240, "an enemy on the map");
            var cachedEnemy = enemies.ToEntityArray(Allocator.Temp).ToArray().First(e => EntityManager.HasComponent<UnitCacheState>(e));
            Assert.True(EntityManager.GetComponentData<UnitCacheState>(cachedEnemy).isEnemy);

            var dead = EntityManager.CreateEntityQuery(typeof(Enemy), typeof(WaveHolderReference), typeof(Dead));
            RunUntil(() => !dead.IsEmpty, 240, "the garrison to kill an enemy");
            var enemy = dead.ToEntityArray(Allocator.Temp)[0];
            var cached = EntityManager.GetComponentData<UnitCacheState>(enemy);
            Assert.Equal(enemy, Cache.Cache[cached.cacheIndex]);
            RunFrames(4);
            Assert.False(EntityManager.HasComponent<UnitCacheState>(enemy));
            Assert.False(Cache.Cache.HasItem(cached.cacheIndex) && Cache.Cache[cached.cacheIndex] == enemy);
            Assert.DoesNotContain(cached.cacheIndex, Cache.UniformLayout.AsNativeArray(Cache.UnitSpace.WorldToIndex(EntityManager.GetComponentData<Translation>(enemy).Value.xz)).ToArray());
        }
    }
}
