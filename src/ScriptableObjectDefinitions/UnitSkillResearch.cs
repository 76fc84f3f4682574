/*
 * Serializable research entry that gives one object id a UnitSkillType value.
 */
using System;
using Attributes;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace ScriptableObjectDefinitions {
	[Serializable]
	public struct UnitSkillResearch {
		[UniqueIdentifierReference]
		public int objectId;
		public EnumsStorage.UnitSkillType value;
	}
}
