/*
 * ECS component pairing a target entity with a skill type; the constructor takes the target first,
 * the reverse of the field order.
 */
using Unity.Entities;
using Unity.Mathematics;
using Utility.EnumsStorage;

namespace Components.RawComponents.CastSkillsComponents
{
    [System.Serializable]
    public struct CastTarget : IComponentData
    {
        public UnitSkillType skillType;
        public Entity target;

        public CastTarget(Entity target, UnitSkillType skillType)
        {
            this.skillType = skillType;
            this.target = target;
        }
    }
}
