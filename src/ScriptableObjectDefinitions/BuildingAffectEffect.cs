/*
 * Serializable effect pairing a building object id with a float value.
 */
using System;
using Attributes;

namespace ScriptableObjectDefinitions {
	[Serializable]
	public struct BuildingAffectEffect {
		[UniqueIdentifierReference]
		public int objectId;
		public float value;
	}
}
