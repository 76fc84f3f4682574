/*
 * Skill settings holding a multiplier for damage taken.
 */
using System;

namespace Components.Skills
{
    [Serializable]
    public struct ArrowProtectionSkill
    {
        public float takenDamageMultiplier;
    }
}
