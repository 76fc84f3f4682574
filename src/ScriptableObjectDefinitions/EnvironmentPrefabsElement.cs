/*
 * Serializable spawn entry: a spawn cell size and a limit range as int2 pairs, and an array of
 * prefab ids.
 */
using System;
using Attributes;
using Unity.Mathematics;

namespace ScriptableObjectDefinitions {
	[Serializable]
	public struct EnvironmentPrefabsElement {
		public int2 spawnCellSize;
		public int2 limitRange;
		[UniqueIdentifierReference]
		public int[] prefabs;
	}
}
