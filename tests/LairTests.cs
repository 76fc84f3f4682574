/*
 * Steps the match by session time, not frames, and checks the lair three times: just before 30 s
 * it has no enemies near it and still has an EnemySpawner, just after 31 s it has two, and by 50 s
 * it has six and the spawner component is gone.
 */
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace Tests
{
    // Map spawners: mission 0's lair (the map generator's initial objects, at -16,-72) sends a batch of two
    // enemy swordsmen every 5 s from 30 s, and stops at its limit of three batches (the HUD's third speed).
    public class LairTests : RunningMatchTest
    {
        private Entity Lair()
        {
            foreach (var building in EntityManager.CreateEntityQuery(typeof(BuildingBase), typeof(ObjectId)).ToEntityArray(Allocator.Temp))
                if (EntityManager.GetComponentData<ObjectId>(building).value == 2605)
                    return building;
            return Entity.Null;
        }

        /// <summary>
        /// Distance is measured on the ground plane (xz), so height is ignored, and enemies that
        /// walk more than 12 units away drop out of the count.
        /// </summary>
        private int EnemiesAtTheLair()
        {
            var at = EntityManager.GetComponentData<Translation>(Lair()).Value.xz;
            int count = 0;
            foreach (var enemy in EntityManager.CreateEntityQuery(typeof(Enemy), typeof(UnitBase), typeof(Translation)).ToComponentDataArray<Translation>(Allocator.Temp))
                if (math.distance(enemy.Value.xz, at) < 12f)
                    count++;
            return count;
        }

        [Fact]
        public void TheLairSpawnsItsBatchesAndStopsAtItsLimit()
        {
            StartMatch();
            Play();
            float Now() => Singleton<CurrentSessionTimeSingleton>().elapsedTime;
            RunUntil(() => Now() > 29f, 30, "the lair's first spawn time");
            Assert.Equal(0, EnemiesAtTheLair());
            Assert.True(EntityManager.HasComponent<EnemySpawner>(Lair()));

            RunUntil(() => Now() > 31f, 30, "the first batch");
            Assert.Equal(2, EnemiesAtTheLair());

            // Three batches of two make six: at 30, 35 and 40 s, all before 50 s, after which the
            // lair no longer carries its EnemySpawner.
            RunUntil(() => Now() > 50f, 60, "the limit");
            Assert.Equal(6, EnemiesAtTheLair());
            Assert.False(EntityManager.HasComponent<EnemySpawner>(Lair()));
            Assert.DoesNotContain("Exception", Logged);
        }
    }
}
