/*
 * Berserk skill settings: multipliers for damage dealt, movement speed, damage taken and attack
 * speed, plus duration and cooldown.
 */
using System;
using Unity.Entities;

namespace Components.Skills
{
    [Serializable]
    public struct BerserkSkill
    {
        public float damageMultiplier;
        public float movementSpeedMultiplier;
        public float takenDamageMultiplier;
        public float attackSpeedMultiplier;
        public float duration;
        public float cooldown;
    }
}
