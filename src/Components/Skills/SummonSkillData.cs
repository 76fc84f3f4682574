/*
 * Component holding a skill cooldown and a two-dimensional summon point, both set by the
 * constructor; only the cooldown is exposed through the cooldown interface.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Components.Skills
{
    public struct SummonSkillData : IComponentData, ISkillCooldown
    {
        public float cooldownTimeLeft;
        public float2 summonPoint;

        public SummonSkillData(float cooldownTimeLeft, float2 summonPoint)
        {
            this.cooldownTimeLeft = cooldownTimeLeft;
            this.summonPoint = summonPoint;
        }

        public float GetCooldown() => cooldownTimeLeft;
        public void SetCooldown(float cooldown) => cooldownTimeLeft = cooldown;
    }
}
