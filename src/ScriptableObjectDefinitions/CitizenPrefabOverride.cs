using System;
using ScriptableObjectDefinitions.Structs;
using Utility;

namespace ScriptableObjectDefinitions {
	/// <summary>
	/// Replaces the prefabs used for one citizen type.
	/// </summary>
	[Serializable]
	public struct CitizenPrefabOverride {
		public EnumsStorage.CitizenType typeToOverride;
		public CitizenPrefabReferenceSet prefabs;
	}
}
