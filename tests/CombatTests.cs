using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Tests.Support;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace Tests
{
    // 3.13 Combat: a blow is a HealthChangeRequest on its target (what the melee, ranged and explosion systems
    // create); the health system applies it, and a unit brought to zero dies, counted when it is an enemy.
    public class CombatTests : SessionTest
    {
        private const int Raider = 40;

        public CombatTests()
        {
            var common = MatchSettings.Common();
            // The regions "under attack" alerts are counted in (world units).
            common.globalSettings.data.underAttackAreaSize = 20;
            StartSession(common);
        }

        // An enemy foot soldier in its plainest form: the health authoring of its prefab, converted, on a moving unit.
        protected override void AddPrefabs()
        {
            var raider = AddPrefab(Raider, typeof(MoveHeading), typeof(Enemy));
            var health = new UnityEngine.GameObject("Raider").AddComponent<HealthProxy>();
            health.baseData.maxHealth = 50f;
            health.Convert(raider, EntityManager, null);
        }

        private Entity Spawn()
        {
            var unit = EntityManager.Instantiate(Prefabs[Raider]);
            EntityManager.SetComponentData(unit, new Translation { Value = new float3(40f, 0f, 40f) });
            return unit;
        }

        private void Hit(Entity target, float damage)
        {
            var blow = EntityManager.CreateEntity(typeof(HealthChangeRequest));
            EntityManager.SetComponentData(blow, new HealthChangeRequest { Target = target, Value = -damage });
            RunFrames(2);
        }

        [Fact]
        public void BlowsTakeHealthAndTheEnemyBroughtToZeroDiesAndIsCounted()
        {
            var raider = Spawn();
            // Another of the war band, alive: the health system updates while a living one is on the map.
            var other = Spawn();
            Hit(raider, 30f);
            Assert.Equal(20f, EntityManager.GetComponentData<Health>(raider).currentHealth);
            Assert.False(EntityManager.HasComponent<Dead>(raider));

            Hit(raider, 30f);
            Assert.True(EntityManager.HasComponent<Dead>(raider));
            // The kill is counted on the health system's next update.
            RunFrames(1);
            Assert.Equal(1, Singleton<KilledEnemiesCounterSingleton>().value);
            Assert.False(EntityManager.HasComponent<Dead>(other));
        }

        [Fact]
        public void HealingStopsAtTheMaximumHealth()
        {
            var raider = Spawn();
            Hit(raider, 10f);
            Hit(raider, -25f);
            Assert.Equal(50f, EntityManager.GetComponentData<Health>(raider).currentHealth);
        }
    }
}
