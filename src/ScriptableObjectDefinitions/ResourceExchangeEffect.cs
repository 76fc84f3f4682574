/*
 * Serializable effect wrapping one AllResourcesExchangeRates value.
 */
using System;
using ScriptableObjectDefinitions.Structs;

namespace ScriptableObjectDefinitions {
	[Serializable]
	public struct ResourceExchangeEffect {
		public AllResourcesExchangeRates value;
	}
}
