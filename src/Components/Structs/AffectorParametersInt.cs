/*
 * Serializable pair of an integer value and an integer radius.
 */
using System;

namespace Components.Structs {
	[Serializable]
	public struct AffectorParametersInt {
		public int value;
		public int radius;
	}
}
