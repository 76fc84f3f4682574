/*
 * System-state component holding one cache index, kept after entity destruction until removed.
 */
using System;
using Unity.Entities;

namespace Components.SystemStateComponents
{
	[Serializable]
	public struct UnitTotalCacheState : ISystemStateComponentData
	{
		public int cacheIndex;

		public UnitTotalCacheState(int index)
		{
			cacheIndex = index;
		}
	}
}
