/*
 * Connection between two regions: the origin cell, the pair of region ids, the link length and its
 * direction. IsConnectRegions accepts the two ids in either order, but Equals compares the pair in
 * order. Links (1,2) and (2,1) therefore both connect regions 1 and 2 yet are not equal. The hash
 * leaves the region pair out, so links with the same origin, length and direction collide but stay
 * distinct.
 */
using System;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// Data structures which holds connection between two regions.
    /// Provides information about orientation, links length, connection middle point location etc.
    /// </summary>
    [Serializable]
    public struct RegionLink : IEquatable<RegionLink>
    {
        #region DATA
        
        public int2 origin;
        public int2 regions;
        public int length;
        public EnumsStorage.LinkDirection direction;

        #endregion

        #region PRIVATE

        /// <summary>
        /// Filled by the constructor with the same value GetHashCode computes; it is 0 on a
        /// default-constructed link.
        /// </summary>
        private readonly int _hash;

        #endregion
        
        public RegionLink(int2 origin, int2 regions, int length, EnumsStorage.LinkDirection direction)
        {
            this.origin = origin;
            this.regions = regions;
            this.length = length;
            this.direction = direction;

            int hash = origin.GetHashCode();
            unchecked
            {
                hash = (hash * 397) ^ length;
                // The direction enum is cast to byte before being mixed in.
                hash = (hash * 397) ^ (byte)direction;
            }

            _hash = hash;
        }

        public bool IsConnectRegions(int regionA, int regionB)
        {
            // Order-free test. With regions (4,7), both (4,7) and (7,4) return true.
            return regions.x == regionA && regions.y == regionB || regions.y == regionA && regions.x == regionB;
        }

        #region INTERFACES

        [Attributes.ExcludeFromDocs]
        public bool Equals(RegionLink other)
        {
            return origin.Equals(other.origin) && regions.Equals(other.regions) && length == other.length &&
                   direction == other.direction;
        }

        [Attributes.ExcludeFromDocs]
        public override int GetHashCode()
        {
            int hash = origin.GetHashCode();
            unchecked
            {
                hash = (hash * 397) ^ length;
                hash = (hash * 397) ^ (byte)direction;
            }

            return hash;
        }

        #endregion
    }
}
