/*
 * Spell effect data: the spell type, a target position, three float override values, a chain
 * explosion flag and the source entity.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Utility.EnumsStorage;

namespace Components.RawComponents
{
    [Serializable]
    public struct SpellEffect : IComponentData
    {
        public SpellType SpellType;
        public float3 targetPosition;
        public float3 overrideValues;
        public bool chainExplode;
        
        public Entity sourceReference;
    }
}
