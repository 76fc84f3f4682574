using System.Linq;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Unity.Collections;
using Unity.Entities;
using Xunit;

namespace Tests
{
    // 3.13 Combat: the mission's wave meets the garrison (and the tower) it holds on the town's west side; the blows take
    // health (the health system applies them), the enemies brought to zero die and each kill is counted.
    public class CombatTests : RunningMatchTest
    {
        [Fact]
        public void TheGarrisonKillsTheWaveAndEachKillIsCounted()
        {
            StartMatch();
            Play();
            var enemies = EntityManager.CreateEntityQuery(typeof(Enemy), typeof(UnitBase), typeof(Health));
            RunUntil(() => !enemies.IsEmpty, 60, "the wave");
            var wave = enemies.ToEntityArray(Allocator.Temp).ToArray();

            RunUntil(() => wave.All(enemy => EntityManager.HasComponent<Dead>(enemy)), 60, "the garrison to kill the wave");
            RunFrames(2);

            Assert.Equal(wave.Length, Singleton<KilledEnemiesCounterSingleton>().value);
            Assert.All(wave, enemy => Assert.True(EntityManager.GetComponentData<Health>(enemy).currentHealth <= 0f));
        }
    }
}
