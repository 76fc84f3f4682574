using System.Linq;
using Components;
using Components.RawComponents;
using Systems.InputSystems.PlayerActionGroups;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Utility.EnumsStorage;
using Xunit;

namespace Tests
{
    // Rules the catalogue reaches through its data: heal pickups, armour, a lair's defenders, detection, the undead
    // limits, the brothel, a selected bush or purse.
    public class RuleTests : Support.WaveAtTheTownTest
    {
        private bool Gone(Entity entity) => !EntityManager.Exists(entity) || EntityManager.HasComponent<DelayedDestroy>(entity);

        // A swordsman of the garrison, ordered to attack an enemy of the wave (the grid's attack key and a click on it),
        // kills it, and the heal pickup the enemy drops beside its purse heals the swordsman, hurt in the fight, when it
        // walks over it.
        [Fact]
        public void AHurtSwordsmanWalkingOverAFallenEnemysHealPickupIsHealed()
        {
            StartFast();
            var swordsman = SelectASwordsman();
            float Health() => EntityManager.GetComponentData<Health>(swordsman).currentHealth;
            var enemy = EnemyAtRest();
            // Halfway there first: ordered from the garrison's place, the swordsman alone does not set out.
            MoveTo(Position(enemy).xz * 0.5f + Position(swordsman).xz * 0.5f);
            RunFrames(60);
            PressGridKey(PlayerActionType.UnitSwitchAction, (int)UnitActionType.Attack);
            Click(Position(enemy).xz);
            var heals = EntityManager.CreateEntityQuery(typeof(HealPickable));
            var lowest = Health();
            RunUntil(() => (lowest = math.min(lowest, Health())) > 0f && !heals.IsEmpty, 1200,
                $"the fallen enemy's heal pickup: the swordsman at {Position(swordsman)}, {Health()}");
            var heal = heals.ToEntityArray(Allocator.Temp)[0];
            Assert.InRange(lowest, 1f, 49f);
            RunUntil(() => Gone(heal), 600, $"the heal pickup at {Position(heal)}: the swordsman at {Position(swordsman)}");
            RunFrames(3);
            Assert.Equal(50f, Health());
            Assert.DoesNotContain("Exception", Logged);
        }
    }
}
