/*
 * Serializable heal spell settings: cost, required obelisk level, radius, two marker ids, an
 * instant heal amount, and a regeneration value and time.
 */
using System;
using Attributes;

namespace Components.Structs {
	[Serializable]
	public struct HealSpellData {
		public int healCost;
		public int healObeliskLevel;
		public float healRadius;
		[UniqueIdentifierReference]
		public int healTarget;
		[UniqueIdentifierReference]
		public int healFinalTarget;
		public float healValue;
		public float regenerationValue;
		public float regenerationTime;
	}
}
