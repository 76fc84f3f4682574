/*
 * Serializable berry bush generator settings using fractal noise terms: scale, octave count,
 * persistence limited to 0–1, lacunarity, a maximum threshold with an option to cut at it, and the
 * biomes involved.
 */
using System;
using Attributes;
using UnityEngine;

namespace ScriptableObjectDefinitions.Structs {
	[Serializable]
	public struct BerryBushGeneratorData {
		public float noiseScale;

		public int octaves;

		[Range(0, 1)]
		public float persistence;

		public float lacunarity;
		
		public int maxThreshold;
		
		public bool cutToMaxThreshold;

		public BiomType biom;
		
		[BiomPicker("bioms")]
		public int placeBiom;
	}
}
