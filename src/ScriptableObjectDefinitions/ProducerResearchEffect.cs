/*
 * Serializable research effect applying a ProducerModify value to one object id.
 */
using System;
using Attributes;
using Components.Structs;

namespace ScriptableObjectDefinitions {
	[Serializable]
	public struct ProducerResearchEffect {
		[UniqueIdentifierReference]
		public int objectId;
		public ProducerModify value;
	}
}
