/*
 * Serializable settings for a skill that resurrects players: cast timing, cooldown, maximum cast
 * distance, a loitering radius, an animation type, and an effect id with its lifetime.
 */
using System;
using Attributes;
using UnityEngine.Serialization;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Components.Skills {
	[Serializable]
	public struct PlayerResurrectionSkill {
		public float castDuration;
		public float applyDelay;
		public float cooldown;
		/// <summary>
		/// FormerlySerializedAs carries data saved under the old field name castRange into
		/// castRangeMax.
		/// </summary>
		[FormerlySerializedAs("castRange")]public float castRangeMax;
		public float loiteringRadius;
		public EnumsStorage.AnimationType animationType;
		[UniqueIdentifierReference]
		public int effect;
		public float effectLifetime;
	}
}
