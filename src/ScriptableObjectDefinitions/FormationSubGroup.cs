/*
 * Serializable subgroup holding an array of formation items.
 */
using System;

namespace ScriptableObjectDefinitions {
	[Serializable]
	public struct FormationSubGroup {
		public ArmyFormationGroupItem[] items;
	}
}
