/*
 * Serializable settings for an area heal: an instant heal amount plus a regeneration value and
 * duration, cast timing, cooldown, radius and animation type.
 */
using System;
using Attributes;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Components.Skills {
	[Serializable]
	public struct MassHealSkill {
		public float healValue;
		public float regenerationValue;
		public float regenerationDuration;
		
		public float castDuration;
		public float cooldown;
		public float applyDelay;
		public float radius;
		public EnumsStorage.AnimationType animationType;
		/// <summary>
		/// Two effect ids with their own lifetimes: effect is a single cast visual, while
		/// perUnitEffect is a second visual per affected unit.
		/// </summary>
		[UniqueIdentifierReference]
		public int effect;
		public float effectLifetime;
		[UniqueIdentifierReference]
		public int perUnitEffect;
		public float perUnitEffectLifetime;
	}
}
