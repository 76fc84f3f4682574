/*
 * Serializable data for a skill whose only setting is a multiplier applied to incoming damage.
 */
using System;

namespace Components.Skills {
	[Serializable]
    public struct MagicalShellSkill {
	    public float takenDamageMultiplier;
    }
}
