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
    // Traps: the player builds spike traps from the shop (the command grid's keys and a click each) along the
    // town hall's east side, where the mission's wave and the lair's enemies come to attack it; an enemy walking over a
    // trap's cell is slowed down (to half its speed).
    public class TrapTests : WaveAtTheTownTest
    {
        private const int SpikeTrap = 2402;

        [Fact]
        public void AnEnemyWalkingOverASpikeTrapIsSlowedDown()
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

            // The enemies (the wave's and the lair's) followed a frame at a time as they walk in: their steps on a trap's cell,
            // and off them.
            var traps = built.ToEntityArray(Allocator.Temp).ToArray().Select(t => Position(t).xz).ToArray();
            var wave = EntityManager.CreateEntityQuery(typeof(Enemy), typeof(UnitBase));
            var onTraps = new System.Collections.Generic.List<float>();
            var offTraps = new System.Collections.Generic.List<float>();
            for (int frame = 0; frame < 2400 && onTraps.Count < 10; frame++)
            {
                var enemies = wave.ToEntityArray(Allocator.Temp).ToArray();
                var before = enemies.Select(Position).ToArray();
                RunFrames();
                for (int i = 0; i < enemies.Length; i++)
                {
                    if (!EntityManager.Exists(enemies[i]) || EntityManager.HasComponent<Dead>(enemies[i]))
                        continue;
                    var step = math.distance(Position(enemies[i]).xz, before[i].xz);
                    if (step < 0.01f)
                        continue;
                    (traps.Any(t => math.all(math.abs(t - before[i].xz) < 1.9f)) ? onTraps : offTraps).Add(step);
                }
            }
            Assert.True(onTraps.Count >= 10, $"{onTraps.Count} steps on a trap");
            Assert.True(onTraps.Average() < 0.7f * offTraps.Average(), $"{onTraps.Average()} on a trap, {offTraps.Average()} off");
        }
    }
}
