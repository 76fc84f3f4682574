/*
 * Serializable wave part: a WaveSide value and the units that arrive from it.
 */
using System;

namespace ScriptableObjectDefinitions.ConfigOverrides {
	[Serializable]
	public struct SandboxPresetWaveComponent {
		public WaveSide side;
		public SandboxPresetWaveUnit[] units;
	}
}
