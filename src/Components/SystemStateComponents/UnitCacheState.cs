/*
 * System-state component recording a cache index, an enemy flag and a height-type byte; ECS keeps
 * it on a destroyed entity until a system removes it.
 */
using System;
using Unity.Entities;

namespace Components.SystemStateComponents
{
    [Serializable]
    public struct UnitCacheState : ISystemStateComponentData
    {
        public int cacheIndex;
        public bool isEnemy;
        public byte heightType;

        public UnitCacheState(int cacheIndex, bool isEnemy, byte heightType)
        {
            this.isEnemy = isEnemy;
            this.cacheIndex = cacheIndex;
            this.heightType = heightType;
        }
    }
}
