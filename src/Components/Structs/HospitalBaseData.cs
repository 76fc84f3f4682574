/*
 * Serializable hospital data holding one integer heal radius.
 */
using System;

namespace Components.Structs {
	[Serializable]
	public struct HospitalBaseData {
		public int healRadius;
	}
}
