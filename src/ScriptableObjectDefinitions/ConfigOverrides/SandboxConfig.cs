/*
 * Holds sandbox setup data as Unity assets: a per-map asset with resource amount choices, and a
 * global asset with limits, presets, army lists and cheat rates. Each of the two amount structs
 * stores five choices, from verySmall to veryBig, and converts between a 0–4 index and the stored
 * value. The two preset structs give value equality over some of their fields.
 */
using System.Runtime.InteropServices;
using UI.Sandbox;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Serialization;
using Utility.EnumsStorage;
using ScriptableObjectDefinitions;
using Attributes;

namespace  ScriptableObjectDefinitions.ConfigOverrides
{
    [CreateAssetMenu(fileName = "Sandbox Config", menuName = "DNO/Sandbox/Sandbox Config", order = 1)]
    public class SandboxConfig : ScriptableObject
    {
        public float2 initialArmySpawnPoint;
		
		public SandboxResourcesAmountRange fish;
		public SandboxResourcesAmountRange stoneSmall;
		public SandboxResourcesAmountRange ironSmall;
		public SandboxResourcesAmountRange stoneBig;
		public SandboxResourcesAmountRange ironBig;
		public SandboxResourcesAmountBiome hardForest;
		public SandboxResourcesAmountBiome lightForest;
		public SandboxResourcesAmountBiome berryBushes;
    }

	[System.Serializable]
	public struct SandboxResourcesAmountRange
	{
		public int2 verySmall;
		public int2 small;
		public int2 normal;
		public int2 big;
		public int2 veryBig;

		/// <summary>
		/// Maps 0..4 to the five fields. Any other index, such as -1 or 5, falls back to verySmall.
		/// </summary>
		public int2 FromIndex(int index)
		{
			return index switch
			{
				0 => verySmall,
				1 => small,
				2 => normal,
				3 => big,
				4 => veryBig,
				_ => verySmall
			};
		}

		/// <summary>
		/// Reverses FromIndex by matching every component: with small = (3,5), the value (3,5)
		/// gives 1. The first match wins, so equal steps report the lower index. A value that
		/// matches no step gives 0, the same as verySmall.
		/// </summary>
		public int GetIndexFromValue(int2 value)
		{
			if (math.all(value == verySmall))
				return 0;
			if (math.all(value == small))
				return 1;
			if (math.all(value == normal))
				return 2;
			if (math.all(value == big))
				return 3;
			if (math.all(value == veryBig))
				return 4;
			return 0;
		}
	}

	/// <summary>
	/// Uses the same index mapping as the int2 variant, but over single floats that the inspector
	/// limits to 0..1.
	/// </summary>
	[System.Serializable]
	public struct SandboxResourcesAmountBiome
	{
		[Range(0, 1)]
		public float verySmall;
		[Range(0, 1)]
		public float small;
		[Range(0, 1)]
		public float normal;
		[Range(0, 1)]
		public float big;
		[Range(0, 1)]
		public float veryBig;

		public float FromIndex(int index)
		{
			return index switch
			{
				0 => verySmall,
				1 => small,
				2 => normal,
				3 => big,
				4 => veryBig,
				_ => verySmall
			};
		}

		/// <summary>
		/// Uses exact float equality, so only a value read from one of these fields reliably
		/// matches. A computed value such as 0.1f+0.2f may miss and return 0.
		/// </summary>
		public int GetIndexFromValue(float value)
		{
			if (value == verySmall)
				return 0;
			if (value == small)
				return 1;
			if (value == normal)
				return 2;
			if (value == big)
				return 3;
			if (value == veryBig)
				return 4;
			return 0;
		}
	}

    [CreateAssetMenu(fileName = "Sandbox Global Config", menuName = "DNO/Sandbox/Sandbox Global Config", order = 1)]
    public class SandboxGlobalConfig : ScriptableObject
    {
	    public int maxInitialGold;
	    public int maxInitialSoulCrystals;
	    [Space(10)]
	    public MissionConfiguration[] presets;
	    public MissionConfiguration[] testPresets;
	    public SandboxBiomeDefinition[] biomes;
	    [Space(10)]
	    public float initialArmySpawnRadiusSmallCount;
	    public float initialArmySpawnRadiusSmall;
	    public float initialArmySpawnRadiusMediumCount;
	    public float initialArmySpawnRadiusMedium;
	    public float initialArmySpawnRadiusBig;
	    public float spawnRadiusTriggerOffset;
	    public float spawnRadiusFactor;
	    public int maxInitialArmyCount;
	    public SandboxUnitsGroupDefinition[] availablePlayerArmy;
	    public int maxFrontLength;
	    [Space(10)]
	    public int maxEnemyUnits;
	    public int maxEnemySpecialsUnits;
	    public SandboxUnitsGroupDefinition[] availableEnemyArmy;
	    /// <summary>
	    /// Keeps values that were saved under the old field name defaultPreset when assets load.
	    /// </summary>
	    [FormerlySerializedAs("defaultPreset")]
	    public SandboxPresetDefinition defaultWavePreset;
	    [UniqueIdentifierReference(true)]
	    public int[] specialUnitsList;
	    public int2[] sandboxEnemyAmountRange;
	    public int2[] sandboxSizeAmountRange;
	    
	    public SandboxOverride defaults;
	    public Sprite[] factionIcons;
	    public string[] factionHintLocales;

	    public float spawnRadiusCoeff;

	    public int[] foodCheatRates;
	    public int[] woodCheatRates;
	    public int[] stoneCheatRates;
	    public int[] ironCheatRates;
	    public int[] soulsCheatRates;
	    public int[] moneyCheatRates;

	    public SandboxWaveAttackPresetDefinition[] attackPresets;
	    public QuickWaveAttackData DefaultQuickData;
    }
    
    [System.Serializable]
    public struct SandboxPresetDefinition : System.IEquatable<SandboxPresetDefinition> 
    {
	    public string presetName;
	    public int uiIndex;
	    public SandboxPresetWaveComponent[] waveComponents;

	    /// <summary>
	    /// The static Equals on the arrays compares references. Two presets with equal names and
	    /// indices, but separately built arrays with identical contents, are therefore unequal.
	    /// </summary>
	    public bool Equals(SandboxPresetDefinition other)
	    {
		    return presetName == other.presetName && uiIndex == other.uiIndex && Equals(waveComponents, other.waveComponents);
	    }
    }
    
    [System.Serializable]
    public struct SandboxWaveAttackPresetDefinition : System.IEquatable<SandboxWaveAttackPresetDefinition> 
    {
	    public string name;
	    [BetterEnum(typeof(UnitFaction))]
	    public UnitFaction faction;
	    [BetterEnum(typeof(UnitFaction))]
	    public UnitFaction[] additionalFactions;
	    public Sprite alternativeIcon;
	    public InfoForPlayerDefinition infoForPlayerConfig;
	    public WavesConfig config;

	    /// <summary>
	    /// Only name, faction and config take part. additionalFactions, alternativeIcon and
	    /// infoForPlayerConfig are ignored, so presets that differ only in those compare equal.
	    /// </summary>
	    public bool Equals(SandboxWaveAttackPresetDefinition other)
	    {
		    return name == other.name && faction == other.faction && Equals(config, other.config);
	    }
    }
}
