/*
 * Serializable research effect applying a MoveSpeedModify value to one object id.
 */
using System;
using Attributes;
using Components.Structs;

namespace ScriptableObjectDefinitions {
	[Serializable]
	public struct MoveSpeedEffect {
		[UniqueIdentifierReference]
		public int objectId;
		public MoveSpeedModify value;
	}
}
