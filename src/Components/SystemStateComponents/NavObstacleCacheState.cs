/*
 * System-state component storing a cache index and an enemy flag; ECS keeps it on destroyed
 * entities until removed.
 */
using System;
using Unity.Entities;

namespace Components.SystemStateComponents
{
	[Serializable]
	public struct NavObstacleCacheState : ISystemStateComponentData
	{
		public int cacheIndex;
		public bool isEnemy;
		
		public NavObstacleCacheState(int cacheIndex, bool isEnemy)
		{
			this.cacheIndex = cacheIndex;
			this.isEnemy = isEnemy;
		}
	}
}
