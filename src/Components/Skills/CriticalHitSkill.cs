/*
 * Critical hit settings: a damage modifier and a hit chance.
 */
using System;

namespace Components.Skills
{
    [Serializable]
    public struct CriticalHitSkill
    {
        public float criticalHitModifier;
        public float criticalHitChance;
    }
}
