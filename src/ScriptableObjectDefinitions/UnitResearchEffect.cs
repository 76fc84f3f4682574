/*
 * Serializable research effect applying a UnitModify value to one object id.
 */
using System;
using Attributes;
using Components.Structs;

namespace ScriptableObjectDefinitions {
	[Serializable]
	public struct UnitResearchEffect {
		[UniqueIdentifierReference]
		public int objectId;
		public UnitModify value;
	}
}
