using System.Linq;
using Components;
using Components.RawComponents;
using Tests.Support;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Xunit;

namespace Tests
{
    // 3.19 Traps: the player builds spike traps from the shop (the command grid's keys and a click each) along the
    // town hall's east side, where the mission's wave comes to attack it; a trap, checked once a second of the
    // session, is set off by the enemy on its cell and wears (loses health) each time.
    public class TrapTests : WaveAtTheTownTest
    {
        private const int SpikeTrap = 2402;

        [Fact]
        public void ASpikeTrapWearsWhileAnEnemyStandsOnIt()
        {
            StartFast();
            for (int z = -6; z <= 10; z += 4)
            {
                TakeUp(SpikeTrap);
                Click(new float2(10f, z));
            }
            var built = EntityManager.CreateEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { typeof(SpikeTrapBase), typeof(Health) },
                None = new ComponentType[] { typeof(InConstruction), typeof(CurrentBuildingForConstruction) }
            });
            RunUntil(() => built.CalculateEntityCount() == 5, 600, "the traps built");

            var enemy = EnemyAtRest();
            var trap = built.ToEntityArray(Allocator.Temp).ToArray().OrderBy(t => math.distance(Position(t).xz, Position(enemy).xz)).First();
            float Wear() => EntityManager.GetComponentData<Health>(trap).currentHealth;
            var full = Wear();
            RunFrames(40);

            Assert.True(Wear() < full, $"{Wear()} of {full}: enemy at {Position(enemy)}, trap at {Position(trap)}\n{Logged}");
            Assert.False(EntityManager.HasComponent<Dead>(enemy));
        }
    }
}
