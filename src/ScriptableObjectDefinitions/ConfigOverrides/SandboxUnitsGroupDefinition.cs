/*
 * Serializable group of sandbox units with a name, hint text and faction, plus arrays of unit
 * definitions and preset definitions.
 */
using System;
using Attributes;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace ScriptableObjectDefinitions.ConfigOverrides {
	[Serializable]
	public struct SandboxUnitsGroupDefinition {
		public string groupName;

		public string groupHint;

		/// <summary>
		/// BetterEnum names the faction enum type for the attribute that draws this field.
		/// </summary>
		[BetterEnum(typeof(EnumsStorage.UnitFaction))]
		public EnumsStorage.UnitFaction faction;

		public SandboxUnitDefinition[] units;

		public SandboxPresetDefinition[] presets;
	}
}
