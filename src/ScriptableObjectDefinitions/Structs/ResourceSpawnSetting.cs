/*
 * Configures one resource kind: how many sources to spawn, which biome to place them in, and
 * whether the resource visual replaces the biome visual. It also holds its prefab set and the map
 * cell flags it sets.
 */
using System;
using Attributes;
using UnityEngine;
using UnityEngine.Serialization;

namespace ScriptableObjectDefinitions.Structs
{
    [Serializable]
    public struct ResourceSpawnSetting
    {
        /// <summary>
        /// FormerlySerializedAs lets counts saved under resourcePairsCount keep loading.
        /// </summary>
        [FormerlySerializedAs("resourcePairsCount")]
        public Unity.Mathematics.int2 resourceSourcesCount;
        [BiomPicker("bioms")] 
        public int placeBiomId;
        [Tooltip("If set to true, biom visual will be replaced with resource visual (for example for cliffs we don't need to spawn cliff itself)")]
        public bool replaceBiomPrefabWithResourcePrefab;
        public EnvironmentPrefabsSet prefabsSet;
        [BetterEnum(typeof(Utility.EnumsStorage.GlobalMapCellFlags), new[] { "resource", "enemy" })] public Utility.EnumsStorage.GlobalMapCellFlags setMask;
    }
}
