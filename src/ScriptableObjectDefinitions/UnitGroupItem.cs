/*
 * Serializable group item: a unit id and an integer count factor.
 */
using System;
using Attributes;

namespace ScriptableObjectDefinitions {
	[Serializable]
	public struct UnitGroupItem {
		[UniqueIdentifierReference]
		public int id;
		public int countFactor;
	}
}
