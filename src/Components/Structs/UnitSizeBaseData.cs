/*
 * Serializable size data for a unit: physical, selection and formation radii plus a border and
 * offset, height, mass, a ship availability flag, a byte layer value, and a tower size category.
 */
using System;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Components.Structs
{
    [Serializable]
    public struct UnitSizeBaseData
    {
        public float radius;
        public float selectionRadius;
        public float formationViewRadius;
        public float formationViewBorder;
        public float formationOffset;
        public float height;
        public float mass;
        public bool ShipAvailable;
        public byte heavyLayer;
        public EnumsStorage.UnitTowerSize UnitTowerSize;
    }
}
