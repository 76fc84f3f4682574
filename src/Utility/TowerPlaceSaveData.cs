/*
 * A tower's UnitTowerSize and units on it; BuildingSaveData.towerPlace holds one.
 */
using System;
using Unity.Entities;
using Utility.EnumsStorage;

namespace Utility
{
    [Serializable]
    public struct TowerPlaceSaveData
    {
        public UnitTowerSize unitTowerSize;
        public int unitOnTowerCount;
    }
}
