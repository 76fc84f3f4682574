/*
 * Serializable sandbox biome description combining UI data, rendering assets and spawn sets. The
 * id, order index, name and image feed the UI. The post-processing profile, water and grass
 * materials, animal configuration and day-night config set how the biome looks and behaves. The
 * EnvironmentPrefabsSet fields list prefabs for each terrain feature and resource source, and a
 * sound template chooses the biome's music.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace ScriptableObjectDefinitions.ConfigOverrides {
	[Serializable]
	public struct SandboxBiomeDefinition {
		[Tooltip("Read only field with auto-generated biome definition id")]
		public int biomeDefinitionId;
		
		/// <summary>
		/// Kept as a string, so any sorting done on it compares text rather than numbers.
		/// </summary>
		[Tooltip("Sorting index for UI")]
		public string orderIndex;
		
		[Tooltip("Biome name for UI")]
		public string biomeName;
		
		[Tooltip("Biome image for UI")]
		public Sprite biomeImage;
		
		[Tooltip("Postprocessing for apply to current biome")]
		public VolumeProfile postProcessing; 
		
		[Tooltip("Water material for apply to current biome")]
		public Material waterMaterial;
		
		[Tooltip("The material to render the grass mesh")]
		public Material grassMaterial;
		
		[Tooltip("Animals related to this biome")]
		public AnimalsConfiguration animals;
		
		[Tooltip("Day night cycle related to this biome")]
		public DayNightCycleConfig dayNightCycleConfig;

		/// <summary>
		/// One EnvironmentPrefabsSet for each terrain feature or resource kind, holding small and
		/// big variants of stone and iron separately.
		/// </summary>
		public EnvironmentPrefabsSet water;
		public EnvironmentPrefabsSet grass; 
		public EnvironmentPrefabsSet smallCliff;
		public EnvironmentPrefabsSet bigCliff;
		public EnvironmentPrefabsSet hardForest;
		public EnvironmentPrefabsSet lightForest;
		public EnvironmentPrefabsSet singleTrees;
		public EnvironmentPrefabsSet singleStone;
		public EnvironmentPrefabsSet berryBushes; 
		public EnvironmentPrefabsSet fish;
		public EnvironmentPrefabsSet stoneSmall;
		public EnvironmentPrefabsSet ironSmall;
		public EnvironmentPrefabsSet stoneBig;
		public EnvironmentPrefabsSet ironBig;

		/// <summary>
		/// Prefab sets for infinite sources, kept apart from the regular stone and iron sets above.
		/// </summary>
		public EnvironmentPrefabsSet infiniteStoneSmall;
		public EnvironmentPrefabsSet infiniteStoneBig;
		public EnvironmentPrefabsSet infiniteIron;
		
		/// <summary>
		/// Soul stones use their own SoulStoneSourcePrefabsSet type instead of
		/// EnvironmentPrefabsSet.
		/// </summary>
		public SoulStoneSourcePrefabsSet soulStone;

		[Tooltip("Template of music and sounds in biome")]
		public EnumsStorage.SoundBiome soundTemplate;
	}
}
