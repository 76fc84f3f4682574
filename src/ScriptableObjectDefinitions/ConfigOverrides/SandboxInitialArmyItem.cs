/*
 * Serializable starting-army entry: a unit count and a prefab id.
 */
using System;
using Attributes;

namespace ScriptableObjectDefinitions.ConfigOverrides {
	[Serializable]
	public struct SandboxInitialArmyItem {
		public int count;
		[UniqueIdentifierReference]
		public int prefabId;
	}
}
