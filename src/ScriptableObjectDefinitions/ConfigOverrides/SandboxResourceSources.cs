/*
 * Serializable amounts of resource sources for a sandbox game. Bushes and forests use a float
 * each, while fish and the four ore kinds use an int2 pair. Three flags turn on infinite stone,
 * iron and souls.
 */
using System;
using Unity.Mathematics;

namespace ScriptableObjectDefinitions.ConfigOverrides {
	[Serializable]
	public struct SandboxResourceSources {
		public float berryBushes;
		public float lightForest;
		public float hardForest;
		public int2 fish;
		public int2 stoneSmall;
		public int2 ironSmall;
		public int2 stoneBig;
		public int2 ironBig;

		public bool infiniteStone;
		public bool infiniteIron;
		public bool infiniteSouls;
	}
}
