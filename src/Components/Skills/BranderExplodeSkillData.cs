/*
 * Component storing one skill cooldown, read and written through the cooldown interface.
 */
using Unity.Entities;

namespace Components.Skills
{
    public struct BranderExplodeSkillData : IComponentData, ISkillCooldown
    {
        public float cooldownTimeLeft;

        public float GetCooldown() => cooldownTimeLeft;
        public void SetCooldown(float cooldown) => cooldownTimeLeft = cooldown;
    }
}
