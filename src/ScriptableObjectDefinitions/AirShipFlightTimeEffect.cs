/*
 * Serializable effect holding one float value for airship flight time.
 */
using System;

namespace ScriptableObjectDefinitions {
	[Serializable]
	public struct AirShipFlightTimeEffect {
		public float value;
	}
}
