/*
 * System-state component storing a read-only cache index and a height-type byte; ECS keeps it on
 * destroyed entities until removed.
 */
using System;
using Unity.Entities;

namespace Components.SystemStateComponents
{
	[Serializable]
	public struct RayObstacleCacheState : ISystemStateComponentData
	{
		public readonly int CacheIndex;
		public readonly byte HeightType;
		
		public RayObstacleCacheState(int cacheIndex, byte heightType)
		{
			CacheIndex = cacheIndex;
			HeightType = heightType;
		}
	}
}
