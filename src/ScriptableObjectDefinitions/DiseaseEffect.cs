/*
 * Serializable disease effect holding one float value.
 */
using System;

namespace ScriptableObjectDefinitions {
	[Serializable]
	public struct DiseaseEffect {
		public float value;
	}
}
