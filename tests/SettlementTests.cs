/*
 * Starts a match and, right after Play, snapshots the three citizens and three birds, which
 * already exist by then. It runs until a caravan appears and its waypoint index reaches 2, then
 * checks that the caravan is within 3 units of (30, -44) on the ground plane, every bird has
 * moved, all three citizens remain, and at least one citizen has moved more than 1 unit.
 */
using Components;
using Components.SingletonComponents;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace Tests
{
    // Mission 0's enemy settlement (at 64,-64) with its three citizens, the caravan it sends at 5 s along the
    // route of two waypoints, and the animals (three birds) that fly over the map (the HUD's third speed).
    public class SettlementTests : RunningMatchTest
    {
        /// <summary>
        /// Each call copies a fresh snapshot, so the condition at 565 rereads the caravan on every
        /// check; taking element 0 there relies on 564 having found a caravan first.
        /// </summary>
        private NativeArray<T> All<T>() where T : struct, IComponentData =>
            EntityManager.CreateEntityQuery(ComponentType.ReadOnly<T>()).ToComponentDataArray<T>(Allocator.Temp);

        [Fact]
        public void TheSettlementsCitizensLiveTheCaravanTravelsItsRouteAndTheAnimalsFly()
        {
            StartMatch();
            Play();
            var citizens = EntityManager.CreateEntityQuery(typeof(EnemyCitizen), typeof(Translation));
            var birds = EntityManager.CreateEntityQuery(typeof(AnimalBase), typeof(Translation));
            Assert.Equal(3, citizens.CalculateEntityCount());
            Assert.False(Has<EnemyCitizenSpawner>());
            Assert.Equal(3, birds.CalculateEntityCount());
            var flown = birds.ToComponentDataArray<Translation>(Allocator.Temp);
            var walkers = citizens.ToEntityArray(Allocator.Temp);
            var walked = citizens.ToComponentDataArray<Translation>(Allocator.Temp);

            RunUntil(() => Has<Caravan>(), 30, "the caravan");
            // With two waypoints numbered 0 and 1, index 2 is one past the last, which means the
            // route is finished.
            RunUntil(() => All<Caravan>()[0].currentWaypointIndex == 2, 90, "the caravan at the route's end");
            var caravan = EntityManager.CreateEntityQuery(typeof(Caravan), typeof(Translation)).ToComponentDataArray<Translation>(Allocator.Temp)[0];
            Assert.True(math.distance(caravan.Value.xz, new float2(30f, -44f)) < 3f, caravan.Value.ToString());

            var now = birds.ToComponentDataArray<Translation>(Allocator.Temp);
            // Birds are paired by their place in the two query snapshots, whereas the citizens
            // below are looked up by entity.
            for (int i = 0; i < now.Length; i++)
                Assert.NotEqual(flown[i].Value, now[i].Value);
            Assert.Equal(3, citizens.CalculateEntityCount());
            bool moved = false;
            for (int i = 0; i < walkers.Length; i++)
                moved |= math.distance(EntityManager.GetComponentData<Translation>(walkers[i]).Value, walked[i].Value) > 1f;
            Assert.True(moved);
            Assert.DoesNotContain("Exception", Logged);
        }
    }
}
