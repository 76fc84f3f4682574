/*
 * Component holding one skill cooldown, set by the constructor and read or written through the
 * cooldown interface.
 */
using Unity.Entities;

namespace Components.Skills
{
    public struct MassHealSkillData : IComponentData, ISkillCooldown
    {
        public float cooldownTimeLeft;

        public MassHealSkillData(float cooldownTimeLeft)
        {
            this.cooldownTimeLeft = cooldownTimeLeft;
        }

        public float GetCooldown() => cooldownTimeLeft;
        public void SetCooldown(float cooldown) => cooldownTimeLeft = cooldown;
    }
}
