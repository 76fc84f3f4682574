/*
 * Serializable placement data: an extra biome area, a biome type to place in, and float cell
 * values.
 */
using System;

namespace ScriptableObjectDefinitions.Structs {
	[Serializable]
	public struct AdditionalBiomesResourcePlacement {
		public AdditionalBiomArea biom;
		
		public BiomType placeBiom;
		
		public float[] setBiomeCells;
	}
}
