/*
 * Serializable storage capacities for each resource kind, with wood, stone and iron sharing a
 * single capacity.
 */
using System;

namespace Components.Structs {
	[Serializable]
	public struct StorageBaseData {
		public int foodCapacity;
		public int woodStoneIronCapacity;
		public int dirtyWoodCapacity;
		public int corpseCapacity;
		public int bonesCapacity;
		public int spiritCapacity;
	}
}
