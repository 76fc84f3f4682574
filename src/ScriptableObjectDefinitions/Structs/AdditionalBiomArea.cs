/*
 * Serializable extra biome area: a picked biome id, a spawn radius band, a world position, a
 * maximum width and height, a minimum count of extra cells, and resource spawn settings.
 */
using System;
using Attributes;
using UnityEngine;

namespace ScriptableObjectDefinitions.Structs {
	[Serializable]
	public struct AdditionalBiomArea {
		[BiomPicker("bioms")]
		public int biomId;
		public Unity.Mathematics.int2 biomeSpawnRadiusFromTo;
		public Unity.Mathematics.int2 worldSpawnPosition;
		/// <summary>
		/// Range limits both width and height to 1–20 in the inspector.
		/// </summary>
		[Range(1, 20)] 
		public int biomMaxWidth;
		[Range(1, 20)]
		public int biomMaxHeight;
		public Unity.Mathematics.int2 minimumAdditionalCellsCount;
		
		public ResourceSpawnSetting[] resources;
	}
}
