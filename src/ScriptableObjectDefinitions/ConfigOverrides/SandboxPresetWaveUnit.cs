/*
 * Serializable wave entry: a prefab id with a flagged reference attribute, and a count.
 */
using System;
using Attributes;

namespace ScriptableObjectDefinitions.ConfigOverrides {
	[Serializable]
	public struct SandboxPresetWaveUnit {
		[UniqueIdentifierReference(true)]
		public int prefabId;
		public int count;
	}
}
