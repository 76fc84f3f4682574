/*
 * Component holding a skill cooldown and a two-dimensional cast point, both set by the
 * constructor; only the cooldown is exposed through the cooldown interface.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Components.Skills
{
    public struct MeteorCastSkillData : IComponentData, ISkillCooldown
    {
        public float cooldownTimeLeft;
        public float2 castPoint;

        public MeteorCastSkillData(float cooldownTimeLeft, float2 castPoint)
        {
            this.cooldownTimeLeft = cooldownTimeLeft;
            this.castPoint = castPoint;
        }

        public float GetCooldown() => cooldownTimeLeft;
        public void SetCooldown(float cooldown) => cooldownTimeLeft = cooldown;
    }
}
