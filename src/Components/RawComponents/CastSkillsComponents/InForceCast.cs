/*
 * Same fields and constructor as CastTarget, but a separate component type, so an entity can carry
 * either one and queries match them independently.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Utility.EnumsStorage;

namespace Components.RawComponents.CastSkillsComponents
{
    [Serializable]
    public struct InForceCast : IComponentData
    {
        public UnitSkillType skillType;
        public Entity target;

        public InForceCast(Entity target, UnitSkillType skillType)
        {
            this.skillType = skillType;
            this.target = target;
        }
    }
}
