using Components;
using Components.Skills;
using Tests.Support;
using Unity.Entities;
using Unity.Mathematics;
using Xunit;

namespace Tests
{
    // 3.13 Combat, the attack systems: a swordsman next to an enemy strikes it, an archer shoots arrows that hit it;
    // 3.14 Unit skills: the HUD's rage button puts a selected swordsman with the skill in a rage.
    public class AttackTests : ArmyTest
    {
        public AttackTests() => StartGame();

        private float HealthOf(Entity unit) => EntityManager.GetComponentData<Health>(unit).currentHealth;

        [Fact]
        public void ASwordsmanNextToAnEnemyStrikesIt()
        {
            Place(Swordsman, new float2(12f, 0f));
            var enemy = Place(EnemySwordsman, new float2(13.5f, 0f));
            RunFrames(3);
            var full = HealthOf(enemy);
            RunFrames(150);

            Assert.True(HealthOf(enemy) < full, $"{HealthOf(enemy)} of {full}\n{Logged}");
            Assert.True(HealthOf(enemy) > 0f);
        }

        [Fact]
        public void AnArcherShootsArrowsThatHitAnEnemyInRange()
        {
            Place(Archer, new float2(30f, -10f));
            var enemy = Place(EnemySwordsman, new float2(30f, -2f));
            RunFrames(3);
            var full = HealthOf(enemy);
            var arrows = EntityManager.CreateEntityQuery(typeof(Components.RawComponents.ProjectileFlyData));
            var flown = false;
            for (int i = 0; i < 600 && HealthOf(enemy) >= full; i++)
            {
                RunFrames(1);
                flown |= !arrows.IsEmpty;
            }

            Assert.True(flown, "no arrow flew\n" + Logged);
            Assert.True(HealthOf(enemy) < full, $"{HealthOf(enemy)} of {full}\n{Logged}");
        }

        // The key the command grid shows on the selection's rage button.
        private void PressRage() => PressGridKey(Systems.InputSystems.PlayerActionGroups.PlayerActionType.UnitAbility,
            (int)Utility.EnumsStorage.UnitAbilityType.Rage);

        [Fact]
        public void TheRageButtonPutsASelectedSwordsmanInARage()
        {
            var swordsman = Place(Swordsman, new float2(12f, 0f));
            Select(swordsman);
            PressRage();

            Assert.True(EntityManager.HasComponent<RageSkillData>(swordsman), Logged);
            Assert.True(EntityManager.GetComponentData<RageSkillData>(swordsman).IsInActiveState());
        }

        [Fact]
        public void ARageUnderWayIsNotRestartedByTheButton()
        {
            var swordsman = Place(Swordsman, new float2(12f, 0f));
            Select(swordsman);
            PressRage();
            RunFrames(120);
            var left = EntityManager.GetComponentData<RageSkillData>(swordsman).activeTimeLeft;
            PressRage();

            Assert.True(EntityManager.GetComponentData<RageSkillData>(swordsman).activeTimeLeft <= left);
            Assert.True(left < 10f && left > 0f, left.ToString());
        }
    }
}
