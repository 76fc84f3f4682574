/*
 * Component pairing a skill cooldown with a cocoon state; the cooldown goes through the cooldown
 * interface, and the active check is true only in the Inside state.
 */
using Unity.Entities;

namespace Components.Skills
{
    public struct CocoonSkillData : IComponentData, ISkillCooldown
    {
        public float cooldownTimeLeft;
        public CocoonState state;

        public CocoonSkillData(float cooldownTimeLeft, CocoonState state)
        {
            this.cooldownTimeLeft = cooldownTimeLeft;
            this.state = state;
        }

        public float GetCooldown() => cooldownTimeLeft;
        public void SetCooldown(float cooldown) => cooldownTimeLeft = cooldown;

        public bool IsInActiveState() => state == CocoonState.Inside;
    }
}
