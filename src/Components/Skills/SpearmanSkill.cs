/*
 * Serializable data with one setting, a damage multiplier for a spearman skill.
 */
using System;

namespace Components.Skills {
	[Serializable]
	public struct SpearmanSkill {
		public float damageMultiplier;
	}
}
