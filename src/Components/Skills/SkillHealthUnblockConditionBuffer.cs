/*
 * Dynamic buffer element pairing a skill type with a float value; with InternalBufferCapacity(0),
 * no elements are stored inside the entity's chunk.
 */
using System;
using Unity.Entities;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Components.Skills {
	[Serializable]
	[InternalBufferCapacity(0)]
	public struct SkillHealthUnblockConditionBuffer :IBufferElementData {
		public EnumsStorage.UnitSkillType skill;
		public float value;
	}
}
