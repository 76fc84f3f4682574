using System;
using System.Linq;
using Components.SingletonComponents;
using ScriptableObjectDefinitions.Structs;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Utility;
using Utility.EnumsStorage;
using Utility.InterfacesStorage;

namespace ScriptableObjectDefinitions.ConfigOverrides
{
	/// <summary>
	/// The sandbox menu's choices: biome, enemy camps, starting resources and army, resource
	/// amounts and cheats. OverrideMissionConfig writes them into a copy of the mission's
	/// difficulty, so the shared assets stay untouched.
	/// </summary>
	[Serializable]
	public struct SandboxOverride : IConfigOverride
	{
		public int biomeDefinitionId;
		public bool enemyCamps;
		public SandboxInitialResources initialResources;
		public SandboxResourceSources resourceSources;
		public SandboxInitialArmyItem[] initialArmy;
		public float2 initialArmySpawnPoint;
		public float initialArmySpawnRadius;
		public SandboxCheats cheats;

		/// <summary>
		/// Stores the override in the settings and applies it to a copy of the selected
		/// difficulty: starting resources, starting army (spread at random around the spawn
		/// point), the biome's look, sound and day cycle, and the resource source amounts. The
		/// enemy camp choice and the cheats are read from the stored override. Only sandbox
		/// missions take the override.
		/// </summary>
		public void OverrideMissionConfig(ref CurrentSettingsSingleton currentSettings, in SandboxGlobalConfig globalConfig,
			EntityManager entityManager, NativeParallelHashMap<int, Entity> prefabsMap)
		{
			if (currentSettings.missionConfiguration.type != MissionConfiguration.MissionType.Sandbox)
				throw new ArgumentException("Invalid override! Only MissionType.Sandbox allowed for this override!");

			currentSettings.sandboxOverride = this;

			var missionConfig = currentSettings.missionConfiguration.Clone() as MissionConfiguration;
			var difficulty = missionConfig.difficulties[currentSettings.difficultyIndex];

			var initialData = UnityEngine.Object.Instantiate(difficulty.playerInitialDataConfig);
			initialData.initialPeople = initialResources.initialPeople;
			initialData.food = initialResources.food;
			initialData.wood = initialResources.wood;
			initialData.stone = initialResources.stone;
			initialData.iron = initialResources.iron;
			initialData.money = initialResources.money;
			initialData.souls = initialResources.souls;
			difficulty.playerInitialDataConfig = initialData;

			var armyConfig = UnityEngine.Object.Instantiate(difficulty.initialArmyConfig);
			var spawnPoint = initialArmySpawnPoint;
			var spawnRadius = initialArmySpawnRadius;
			armyConfig.initialArmy = (initialArmy ?? Array.Empty<SandboxInitialArmyItem>())
				.Where(item => item.count > 0 && (!prefabsMap.IsCreated || prefabsMap.ContainsKey(item.prefabId)))
				.Select(item => new InitialArmyData
				{
					spawnType = InitialArmySpawnType.Random,
					spawnCenterPosition = spawnPoint,
					spawnRadius = spawnRadius,
					count = item.count,
					prefab = item.prefabId,
				}).ToArray();
			difficulty.initialArmyConfig = armyConfig;

			var biomeId = biomeDefinitionId;
			var biome = globalConfig.biomes.FirstOrDefault(b => b.biomeDefinitionId == biomeId);
			var mapGenerator = UnityEngine.Object.Instantiate(difficulty.mapGenerator);
			var common = UnityEngine.Object.Instantiate(mapGenerator.data.common);
			if (biome.biomeDefinitionId == biomeId && globalConfig.biomes.Length > 0)
			{
				common.postProcessing = biome.postProcessing;
				common.waterMaterial = biome.waterMaterial;
				common.soundTemplate = biome.soundTemplate;
				difficulty.animalsConfig = biome.animals;
				difficulty.dayNightCycleConfig = biome.dayNightCycleConfig;
			}
			mapGenerator.data.common = common;
			ApplyResourceSources(ref mapGenerator.data, biome);
			difficulty.mapGenerator = mapGenerator;

			missionConfig.difficulties[currentSettings.difficultyIndex] = difficulty;
			currentSettings.missionConfiguration = missionConfig;
			Debug.Log("<color=orange> Sandbox override applied </color>");
		}

		/// <summary>
		/// Sets the source count range of each resource spawn by the cell flag it places: fish,
		/// stone and iron (small or big by the biome's prefab set), and drops the infinite sources
		/// that are switched off.
		/// </summary>
		private void ApplyResourceSources(ref MapGeneratorData data, SandboxBiomeDefinition biome)
		{
			if (data.resources == null)
				return;
			var resources = data.resources.ToList();
			for (var i = resources.Count - 1; i >= 0; i--)
			{
				var resource = resources[i];
				var mask = resource.setMask;
				if (!resourceSources.infiniteStone && mask.IsAnyBitSet(GlobalMapCellFlags.InfiniteStoneResource) ||
				    !resourceSources.infiniteIron && mask.IsAnyBitSet(GlobalMapCellFlags.InfiniteIronResource))
				{
					resources.RemoveAt(i);
					continue;
				}
				if (mask.IsAnyBitSet(GlobalMapCellFlags.FishResource))
				{
					resource.resourceSourcesCount = resourceSources.fish;
				}
				else if (mask.IsAnyBitSet(GlobalMapCellFlags.StoneResource))
				{
					resource.resourceSourcesCount = resource.prefabsSet == biome.stoneSmall
						? resourceSources.stoneSmall
						: resourceSources.stoneBig;
				}
				else if (mask.IsAnyBitSet(GlobalMapCellFlags.IronResource))
				{
					resource.resourceSourcesCount = resource.prefabsSet == biome.ironSmall
						? resourceSources.ironSmall
						: resourceSources.ironBig;
				}
				resources[i] = resource;
			}
			data.resources = resources.ToArray();
		}

		public SandboxOverrideSaveData Save()
		{
			return new SandboxOverrideSaveData { value = this };
		}
	}

	/// <summary>
	/// Saved form of a sandbox override; the whole override is kept.
	/// </summary>
	[Serializable]
	public struct SandboxOverrideSaveData
	{
		public SandboxOverride value;

		public SandboxOverride Load()
		{
			return value;
		}
	}
}
