/*
 * Serializable pair of a float value and an integer radius.
 */
using System;

namespace Components.Structs {
	[Serializable]
	public struct AffectorParametersFloat {
		public float value;
		public int radius;
	}
}
