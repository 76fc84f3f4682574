/*
 * Serializable numbers for a skill that trades self-damage for speed, with a health floor,
 * duration and cooldown.
 */
using System;

namespace Components.Skills {
	[Serializable]
	public struct HorseDoseSkill {
		public float selfDamage;
		public float minHealthAfterSkill;
		public float speedMultiplier;
		public float duration;
		public float cooldown;
	}
}
