/*
 * Serializable formation entry holding one identifier-reference objectId.
 */
using System;
using Attributes;

namespace ScriptableObjectDefinitions {
	[Serializable]
	public struct ArmyFormationGroupItem {
		[UniqueIdentifierReference]
		public int objectId;
	}
}
