/*
 * Holds the noise parameters for forest generation (scale, octaves, persistence limited to 0–1,
 * lacunarity), the biome types for forests and one picked biome index.
 */
using System;
using Attributes;
using UnityEngine;

namespace ScriptableObjectDefinitions.Structs
{
    [Serializable]
    public struct ForestGeneratorData
    {
        public float noiseScale;
        public int octaves;
        [Range(0, 1)] 
        public float persistence;
        public float lacunarity;

        public BiomType[] forestBioms;
        [BiomPicker("bioms")] public int placeBiom;
    }
}
