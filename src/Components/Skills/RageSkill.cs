/*
 * Serializable timed skill settings: cooldown, duration and an attack-speed multiplier.
 */
using System;

namespace Components.Skills {
	[Serializable]
	public struct RageSkill {
		public float cooldown;
		public float duration;
		public float attackSpeedMultiplier;
	}
}
