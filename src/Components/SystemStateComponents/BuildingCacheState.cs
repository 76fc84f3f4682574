/*
 * System-state component keeping a read-only cache index, which stays after entity destruction
 * until removed.
 */
using System;
using Unity.Entities;

namespace Components.SystemStateComponents 
{
	[Serializable]
	public struct BuildingCacheState : ISystemStateComponentData
	{
		public readonly int CacheIndex;
		
		public BuildingCacheState(int cacheIndex)
		{
			CacheIndex = cacheIndex;
		}
	}
}
