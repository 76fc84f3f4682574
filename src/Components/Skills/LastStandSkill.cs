/*
 * Serializable settings for a timed skill that multiplies damage, attack speed, movement and dodge
 * chance.
 */
using System;

namespace Components.Skills {
	[Serializable]
	public struct LastStandSkill {
		public float duration;
		public float damageMultiplier;
		public float attackSpeedMultiplier;
		public float movementSpeedMultiplier;
		public float dodgeChanceMultiplier;
	}
}
