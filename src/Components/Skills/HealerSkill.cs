/*
 * Serializable settings for a single-target heal skill: heal amount, cast and delay timing,
 * cooldown, maximum cast distance, an animation type, and a visual effect id with its lifetime.
 */
using System;
using Attributes;
using UnityEngine.Serialization;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Components.Skills {
	[Serializable]
	public struct HealerSkill {
		public float healValue;
		public float castDuration;
		public float cooldown;
		public float applyDelay;
		/// <summary>
		/// FormerlySerializedAs lets assets saved under the old name castRange load their value
		/// into castRangeMax.
		/// </summary>
		[FormerlySerializedAs("castRange")]public float castRangeMax;
		public EnumsStorage.AnimationType animationType;
		[UniqueIdentifierReference]
		public int effect;
		public float effectLifetime;
	}
}
