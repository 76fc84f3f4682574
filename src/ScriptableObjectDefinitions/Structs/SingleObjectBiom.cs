/*
 * Configures spawning of single objects in a biome: a fill percent limited to 0–100 in the
 * Inspector, the target biome, a display color, the cell flags to set and a prefab set.
 */
using System;
using Attributes;
using UnityEngine;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace ScriptableObjectDefinitions.Structs
{
    [Serializable]
    public struct SingleObjectBiom
    {
        [Range(0, 100)]
        public int fillPercent;
        [BiomPicker("bioms")]
        public int placeBiomId;
        [SerializeField]
        public Color color;
        [BetterEnum(typeof(EnumsStorage.GlobalMapCellFlags), true)]
        public EnumsStorage.GlobalMapCellFlags setMask;
        public EnvironmentPrefabsSet prefabsSet;
    }
}   
