/*
 * Pairs a region that data is generated for with the next region on the path.
 */
using System;
using Unity.Mathematics;

namespace Utility
{
    [Serializable]
    public struct RegionsGenerationData : IEquatable<RegionsGenerationData>
    {
        public int generationRegionId;
        public int nextOnPathRegionId;

        public RegionsGenerationData(int generationRegionId, int nextOnPathRegionId)
        {
            this.generationRegionId = generationRegionId;
            this.nextOnPathRegionId = nextOnPathRegionId;
        }

        #region INTERFACES

        [Attributes.ExcludeFromDocs]
        public bool Equals(RegionsGenerationData other)
        {
            // Equality and hash use both ids, so the order of the pair matters.
            return generationRegionId == other.generationRegionId && nextOnPathRegionId == other.nextOnPathRegionId;
        }

        [Attributes.ExcludeFromDocs]
        public override int GetHashCode()
        {
            // For ids (3, 7): 3 * 397 = 1191, and 1191 ^ 7 = 1184.
            return (generationRegionId * 397) ^ nextOnPathRegionId;
        }

        #endregion
    }
}
