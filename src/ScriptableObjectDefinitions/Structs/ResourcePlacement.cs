/*
 * ResourcePlacement holds a source count range, picked biome ids and a display color for a
 * resource. ResourceGeneration holds its own copy of a ResourceSpawnSetting, together with the
 * cell flags to check, a biome mask and id, and a spawn count.
 */
using System;
using Attributes;
using UnityEngine;
using UnityEngine.Serialization;

namespace ScriptableObjectDefinitions.Structs
{
    [Serializable]
    public struct ResourcePlacement
    {
        [FormerlySerializedAs("resourcePairsCount")] 
        public Unity.Mathematics.int2 resourceSourcesCount;
        [BiomPicker("bioms")]
        public int[] placeBiomId;
        [SerializeField] 
        public Color color;
    }

    [Serializable]
    public struct ResourceGeneration
    {
        public ResourceSpawnSetting resource;
        public Utility.EnumsStorage.GlobalMapCellFlags[] checkCells;
        public Utility.EnumsStorage.GlobalMapCellFlags placeBiomMask;
        public int placeBiomId;
        public int spawnCount;
    }
}
