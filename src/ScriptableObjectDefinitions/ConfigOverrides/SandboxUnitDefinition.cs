/*
 * Serializable sandbox unit entry: a UI position index and a prefab id.
 */
using System;
using Attributes;

namespace ScriptableObjectDefinitions.ConfigOverrides {
	[Serializable]
	public struct SandboxUnitDefinition {
		public int uiIndex;
		[UniqueIdentifierReference(true)]
		public int prefabId;
	}
}
