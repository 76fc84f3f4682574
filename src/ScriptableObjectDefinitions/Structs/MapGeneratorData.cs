/*
 * Collects the map generation settings into one serializable struct. These cover seed control,
 * common settings, biome types and walkable picks, and the single tree and stone spawners. They
 * also cover unique objects, forest and berry generation, extra biome areas, resources and the
 * soul stone source. Lists hold free-range cells, biome overrides, placement overrides and initial
 * map objects.
 */
using System;
using System.Collections.Generic;
using Attributes;
using UnityEngine;
using UnityEngine.Serialization;

namespace ScriptableObjectDefinitions.Structs
{
	[Serializable]
	public struct MapGeneratorData
	{
		public int seed;
		public bool randomSeed;
		public MapGeneratorCommon common;
		public BiomType[] bioms;
		[BiomPicker("bioms")] public int[] walkableBioms;
		/// <summary>
		/// FormerlySerializedAs lets spawner data saved under the older Biom field names keep
		/// loading.
		/// </summary>
		[FormerlySerializedAs("singleTreeBiom")] public SingleObjectBiom singleTreeSpawner;
		[FormerlySerializedAs("singleStoneBiom")] public SingleObjectBiom singleStoneSpawner;
		public UniqueObjectsConfiguration uniqueObjectsConfiguration;
		public ForestGeneratorData forestGenerationConfig;
		public BerryBushGeneratorData berryBushes;
		
		public AdditionalBiomArea[] additionalBiomSpawns;

		[HideInInspector] 
		public int seedOverride;

		public ResourceSpawnSetting[] resources;
		public SoulStoneSourceSpawn soulStoneSource;
		
		public List<FreeRangeCell> freeRangeCells;
		public List<FreeRangeCell> freeRangeTreesCells;
		public List<FreeRangeCell> freeRangeBerriesCells;
		public List<FreeRangeCell> freeRangeGrassCells;

		public List<BiomCellOverride> biomOverrides;
		public List<MapObjectPlacement> placementCellsOverrides;
		public List<MapObjectSpawn> initialMapObjects;
	}
}
