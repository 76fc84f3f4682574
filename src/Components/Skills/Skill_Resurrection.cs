/*
 * Defines two cooldown components of identical shape, one for player and one for enemy
 * resurrection, each set by its constructor and accessed through the cooldown interface. Because
 * they are separate types, a query can select one without matching the other.
 */
using Unity.Entities;

namespace Components.Skills
{
    public struct PlayerResurrectionSkillData : IComponentData, ISkillCooldown
    {
        public float cooldownTimeLeft;

        public PlayerResurrectionSkillData(float cooldownTimeLeft)
        {
            this.cooldownTimeLeft = cooldownTimeLeft;
        }

        public float GetCooldown() => cooldownTimeLeft;
        public void SetCooldown(float cooldown) => cooldownTimeLeft = cooldown;
    }

    public struct EnemyResurrectionSkillData : IComponentData, ISkillCooldown
    {
        public float cooldownTimeLeft;

        public EnemyResurrectionSkillData(float cooldownTimeLeft)
        {
            this.cooldownTimeLeft = cooldownTimeLeft;
        }

        public float GetCooldown() => cooldownTimeLeft;
        public void SetCooldown(float cooldown) => cooldownTimeLeft = cooldown;
    }
}
