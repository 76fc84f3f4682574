/*
 * Drop and request counts with their capacities; the Await values are capacity minus count, and
 * DropChance is dropCapacity / requestCapacity, e.g. 3 / 4 = 0.75. Being float division, a
 * requestCapacity of 0 gives infinity, or NaN when dropCapacity is also 0, not an exception.
 */
using System;

namespace Utility
{
    [Serializable]
    public struct ManaDropData
    {
        public int objectId; 
        public int dropCount;
        public int dropCapacity;
        public int requestCount;
        public int requestCapacity;

        public int DropAwait => dropCapacity - dropCount;
        public int RequestAwait => requestCapacity - requestCount;
        public float DropChance => (float)dropCapacity / requestCapacity;
    }
}
