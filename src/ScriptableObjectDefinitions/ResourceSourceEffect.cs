/*
 * Serializable research effect applying a ResourceSourceModify value to one object id.
 */
using System;
using Attributes;
using Components.Structs;

namespace ScriptableObjectDefinitions {
	[Serializable]
	public struct ResourceSourceEffect {
		[UniqueIdentifierReference]
		public int objectId;
		public ResourceSourceModify value;
	}
}
