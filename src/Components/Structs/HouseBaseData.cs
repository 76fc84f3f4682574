/*
 * Serializable house data: birth coefficient, people capacity and loitering radius.
 */
using System;

namespace Components.Structs
{
    [Serializable]
    public struct HouseBaseData
    {
        public int bornCoefficient;
        public int peopleCapacity;
        public float loiteringRadius;
    }
}
