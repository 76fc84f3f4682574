/*
 * Flags for drawing a hotkey option; each named value is one bit, Non is 0, and values can be
 * combined with OR.
 */
using System;

namespace ScriptableObjectDefinitions.Input {
	[Serializable]
	[Flags]
	public enum PlayerHotkeyOptionDrawFlag {
		Non = 0,
		IsDisable = 1 << 0,
		AdditionalDisable = 1 << 1,
		IsModifier = 1 << 2,
		HideDefault = 1 << 3,
		HideAlternative = 1 << 4
	}
}
