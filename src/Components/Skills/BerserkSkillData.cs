/*
 * Component tracking a skill's remaining active time and cooldown through the active and cooldown
 * skill interfaces; it counts as active only while the active time is above zero.
 */
using Unity.Entities;

namespace Components.Skills
{
    [System.Serializable]
    public struct BerserkSkillData : IComponentData, ISkillActive, ISkillCooldown
    {
        public float activeTimeLeft;
        public float cooldownTimeLeft;

        public bool IsInActiveState() => activeTimeLeft > 0;
        public float GetActiveCooldown() => activeTimeLeft;
        public void SetActiveCooldown(float activeCooldown) => activeTimeLeft = activeCooldown;

        public float GetCooldown() => cooldownTimeLeft;
        public void SetCooldown(float cooldown) => cooldownTimeLeft = cooldown;
    }
}
