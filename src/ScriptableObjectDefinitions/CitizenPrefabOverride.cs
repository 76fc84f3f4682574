/*
 * Serializable override that pairs a citizen type with the set of prefabs to use for that type.
 */
using System;
using ScriptableObjectDefinitions.Structs;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace ScriptableObjectDefinitions {
	[Serializable]
	public struct CitizenPrefabOverride {
		public EnumsStorage.CitizenType typeToOverride;
		public CitizenPrefabReferenceSet prefabs;
	}
}
