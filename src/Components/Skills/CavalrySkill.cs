/*
 * Cavalry skill settings: a damage multiplier and an activation speed.
 */
using System;

namespace Components.Skills
{
    [Serializable]
    public struct CavalrySkill
    {
        public float damageMultiplier;
        public float activationSpeed;
    }
}
