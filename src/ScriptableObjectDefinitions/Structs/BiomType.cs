/*
 * Serializable biome type with a name, id, height, colour and threshold size, a picked override
 * id, its prefab set, and a cell mask of map cell flags.
 */
using System;
using Attributes;
using UnityEngine;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace ScriptableObjectDefinitions.Structs {
    [Serializable]
    public struct BiomType {
	    public string name;
	    public int id;
	    public float height;
	    [SerializeField]
	    public Color color;
	    public float thresholdSize;
	    [BiomPicker("bioms")]
	    public int overrideId;
	    public EnvironmentPrefabsSet prefabsSet;
	    /// <summary>
	    /// The extra BetterEnum arguments pass true and null to the attribute that draws the flags
	    /// field.
	    /// </summary>
	    [BetterEnum(typeof(EnumsStorage.GlobalMapCellFlags), true, null)]
	    public EnumsStorage.GlobalMapCellFlags cellMask;
    }
}
