/*
 * Component holding one skill cooldown, set by the constructor and read or written through the
 * cooldown interface.
 */
using Unity.Entities;

namespace Components.Skills
{
    public struct HealSkillData : IComponentData, ISkillCooldown
    {
        public float cooldownTimeLeft;

        public HealSkillData(float cooldownTimeLeft)
        {
            this.cooldownTimeLeft = cooldownTimeLeft;
        }

        public float GetCooldown() => cooldownTimeLeft;
        public void SetCooldown(float cooldown) => cooldownTimeLeft = cooldown;
    }
}
