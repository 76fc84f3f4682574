using System.Linq;
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SystemStateComponents;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Utility.NativeContainers;
using Xunit;

namespace Tests
{
    // Spatial caches: each unit on the map is entered in the unit cache and the cell layout of its position (what
    // target search, collisions and the minimap read), marked as an enemy or not, and the cell follows a unit that walks
    // (the dead leave it: CombatTests).
    public class SpatialCacheTests : RunningMatchTest
    {
        private UnitCacheContainer Cache => EntityManager.CreateEntityQuery(typeof(UnitCacheSingleton)).GetSingleton<UnitCacheSingleton>().Container;

        private float2 At(Entity unit) => EntityManager.GetComponentData<Translation>(unit).Value.xz;

        private bool InItsCell(float2 at, UnitCacheState state) =>
            Cache.UniformLayout.AsNativeArray(Cache.UnitSpace.WorldToIndex(at)).Contains(state.cacheIndex);

        [Fact]
        public void TheGarrisonAndTheWaveAreCachedAsFriendsAndEnemiesInTheCellsTheyStandIn()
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
                Assert.True(InItsCell(At(unit), state));
            }

            Play();
            var enemies = EntityManager.CreateEntityQuery(typeof(Enemy), typeof(WaveHolderReference));
            // The wave comes in from beyond the map's edge.
            RunUntil(() => enemies.ToEntityArray(Allocator.Temp).ToArray().Any(e => EntityManager.HasComponent<UnitCacheState>(e)), 240, "an enemy on the map");
            var enemy = enemies.ToEntityArray(Allocator.Temp).ToArray().First(e => EntityManager.HasComponent<UnitCacheState>(e));
            var cached = EntityManager.GetComponentData<UnitCacheState>(enemy);
            Assert.True(cached.isEnemy);
            Assert.Equal(enemy, Cache.Cache[cached.cacheIndex]);
            // Its cell follows it as it walks to the town.
            var from = EntityManager.GetComponentData<Translation>(enemy).Value;
            RunUntil(() => math.distance(EntityManager.GetComponentData<Translation>(enemy).Value, from) > 10f, 240, "the enemy to walk");
            RunFrames();
            // The caches are made at the start of a frame, from where the units stand before the frame moves them.
            var at = At(enemy);
            RunFrames();
            Assert.True(InItsCell(at, EntityManager.GetComponentData<UnitCacheState>(enemy)));
        }
    }
}
