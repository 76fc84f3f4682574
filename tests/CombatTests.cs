using System.Linq;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Components.SystemStateComponents;
using Tests.Support;
using Unity.Entities;
using UnityEngine;
using Unity.Mathematics;
using Xunit;

namespace Tests
{
    // Combat: the player selects the mission's garrison (a double click on one of them) and sends it with a right click
    // at the enemy of the wave that attacks the town; the blows take health (the health system applies them), the
    // enemy brought to zero dies, leaves the unit cache, and the kill is counted.
    public class CombatTests : WaveAtTheTownTest
    {
        [Fact]
        public void TheGarrisonSentAtAnEnemyKillsItAndTheKillIsCounted()
        {
            StartFast();
            var garrison = Garrison();
            // A swordsman fallen in the fight counts nothing.
            float Strength() => garrison.Where(unit => EntityManager.Exists(unit)).Sum(unit => EntityManager.GetComponentData<Health>(unit).currentHealth);
            var full = Strength();
            DoubleClick(Position(garrison[0]).xz);
            Assert.All(garrison, unit => Assert.True(EntityManager.HasComponent<Selected>(unit)));
            var enemy = EnemyAtRest();
            Click(Position(enemy).xz, 1);
            // The lowest strength in the fight.
            var lowest = full;
            RunUntil(() => { lowest = math.min(lowest, Strength()); return EntityManager.HasComponent<Dead>(enemy); }, 1200, "the garrison to kill the enemy");
            RunFrames(4);

            Assert.True(EntityManager.GetComponentData<Health>(enemy).currentHealth <= 0f);
            Assert.InRange(Singleton<KilledEnemiesCounterSingleton>().value, 1, int.MaxValue);
            Assert.False(EntityManager.HasComponent<UnitCacheState>(enemy));
            Assert.True(lowest < full, $"the garrison took no blow: {lowest} of {full}");
            Assert.DoesNotContain("Exception", Logged);
        }
    }
}
