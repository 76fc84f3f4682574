/*
 * Ordered pair of start and end region ids. Swapping them gives a different, unequal key: (1,2) is
 * not (2,1).
 */
using System;

namespace Utility
{
    [Serializable]
    public struct RegionsPair : IEquatable<RegionsPair>
    {
        public int startRegionId;
        public int endRegionId;

        #region INTERFACES

        [Attributes.ExcludeFromDocs]
        public bool Equals(RegionsPair other)
        {
            return startRegionId == other.startRegionId && endRegionId == other.endRegionId;
        }

        [Attributes.ExcludeFromDocs]
        public override int GetHashCode()
        {
            // Same multiply-by-397-then-xor mix as RegionsGenerationData, with start first.
            return (startRegionId * 397) ^ endRegionId;
        }

        #endregion
    }
}
