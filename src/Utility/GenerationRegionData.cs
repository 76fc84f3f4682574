/*
 * Describes a region to generate data for: its id, a target, a goal flag and an orientation.
 */
using System;
using Utility.EnumsStorage;

namespace Utility
{
    [Serializable]
    public struct GenerationRegionData : IEquatable<GenerationRegionData>
    {
        public int regionId;
        public int target;
        public bool isGoal;
        public LookOrientation orientation;
    
        #region INTERFACES

        [Attributes.ExcludeFromDocs]
        public bool Equals(GenerationRegionData other)
        {
            // orientation is left out here and in the hash, so two values that differ only in
            // orientation are equal.
            return regionId == other.regionId && target == other.target && isGoal == other.isGoal;
        }

        [Attributes.ExcludeFromDocs]
        public override int GetHashCode()
        {
            unchecked
            {
                // Multiply-by-397-then-xor combine; unchecked lets the products wrap instead of
                // throwing.
                int hashCode = regionId;
                hashCode = (hashCode * 397) ^ target;
                hashCode = (hashCode * 397) ^ isGoal.GetHashCode();
                return hashCode;
            }
        }

        #endregion
    }
}
