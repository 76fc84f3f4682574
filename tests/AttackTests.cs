using Components;
using Components.RawComponents;
using Components.Skills;
using Tests.Support;
using Xunit;

namespace Tests
{
    // Unit skills: the rage button of the command grid (its key) puts the selected swordsman of the mission's garrison
    // in a rage, which the button does not restart while it lasts. (The garrison's blows, CombatTests; the arrows of
    // archers trained at a barracks, MissionTargetsTests.)
    public class AttackTests : ArmyTest
    {
        // The key the command grid shows on the selection's rage button.
        private void PressRage() => PressGridKey(Systems.InputSystems.PlayerActionGroups.PlayerActionType.UnitAbility,
            (int)Utility.EnumsStorage.UnitAbilityType.Rage);

        [Fact]
        public void TheRageButtonPutsASelectedSwordsmanInARageThatItDoesNotRestart()
        {
            StartMatch();
            var swordsman = SelectASwordsman();
            PressRage();

            Assert.True(EntityManager.HasComponent<RageSkillData>(swordsman), Logged);
            Assert.True(EntityManager.GetComponentData<RageSkillData>(swordsman).IsInActiveState());
            RunFrames(120);
            var left = EntityManager.GetComponentData<RageSkillData>(swordsman).activeTimeLeft;
            PressRage();

            Assert.True(EntityManager.GetComponentData<RageSkillData>(swordsman).activeTimeLeft <= left);
            Assert.True(left < 10f && left > 0f, left.ToString());
        }
    }
}
