/*
 * Tracks a tombstone count, stored as a float rather than an integer.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct TombstoneTracker: IComponentData
    {
        public float tombstonesCount;
    }
}
