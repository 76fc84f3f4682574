using System.Linq;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Unity.Collections;
using Unity.Entities;
using Xunit;

namespace Tests
{
    // 3.13 Combat: the enemy of the mission's wave that comes from the north meets the garrison the mission holds north
    // of the town hall; their blows take health (the health system applies them), the enemy brought to zero dies and
    // the kill is counted.
    public class CombatTests : RunningMatchTest
    {
        [Fact]
        public void TheGarrisonKillsAnEnemyOfTheWaveAndTheKillIsCounted()
        {
            StartMatch();
            Play();
            var garrison = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<UnitBase>(), ComponentType.ReadOnly<Health>(),
                ComponentType.Exclude<Enemy>(), ComponentType.Exclude<UnitOnTower>());
            float Strength() => garrison.ToComponentDataArray<Health>(Allocator.Temp).ToArray().Sum(health => health.currentHealth);
            var full = Strength();
            var dead = EntityManager.CreateEntityQuery(typeof(Enemy), typeof(WaveHolderReference), typeof(Dead), typeof(Health));

            RunUntil(() => !dead.IsEmpty, 240, "an enemy of the wave to fall");
            RunFrames(2);

            // (The mission's tower may have killed enemies of the lair too.)
            Assert.InRange(Singleton<KilledEnemiesCounterSingleton>().value, dead.CalculateEntityCount(), int.MaxValue);
            Assert.All(dead.ToComponentDataArray<Health>(Allocator.Temp).ToArray(), health => Assert.True(health.currentHealth <= 0f));
            Assert.True(Strength() < full, $"the garrison took no blow: {Strength()} of {full}");
        }
    }
}
