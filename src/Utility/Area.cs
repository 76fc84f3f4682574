using System;
using Unity.Collections;
using Unity.Entities;
// ReSharper disable InconsistentNaming
// ReSharper disable NotAccessedField.Global

namespace Utility
{
    /// <summary>
    /// Represents big chunk of map.
    /// Contains pathfinding information, regions etc.
    /// </summary>
    [System.Serializable]
    public struct Area : IEquatable<Area>
    {
        /// <summary>
        /// Equality and hashing use only this id, so two areas with the same id match whatever
        /// their regions count.
        /// </summary>
        public int areaId;
        public int regionsCount;
        
        #region INTERFACES

        /// <summary>
        /// Equality looks only at areaId.
        /// </summary>
        [Attributes.ExcludeFromDocs]
        public bool Equals(Area other) => areaId == other.areaId;

        [Attributes.ExcludeFromDocs]
        public override int GetHashCode() => areaId;

        #endregion
    }
}
