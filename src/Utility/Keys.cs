/*
 * Small keys that identify pathfinding data in lookups. PathKey pairs a region with a request id
 * and also exposes them as its two mapping ids. EntityMappable wraps an Entity so it can stand
 * where an IMappable is expected, but its mapping ids are placeholders and only its equality
 * works. FlowFieldKey identifies a flow field by region, target neighbour and goal flag.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Utility.InterfacesStorage;

namespace Utility
{
    [Serializable]
    public struct PathKey : IEquatable<PathKey>, IMappable
    {
        public int regionId;
        public int uniqueRequestId;

        #region INTERFACES

        [Attributes.ExcludeFromDocs]
        public bool Equals(PathKey other) => regionId == other.regionId && uniqueRequestId == other.uniqueRequestId;

        [Attributes.ExcludeFromDocs]
        public override int GetHashCode()
        {
            // Multiplication binds before xor, so this is (regionId * 397) ^ uniqueRequestId. For
            // region 2 and request 5, 794 ^ 5 = 799.
            return regionId * 397 ^ uniqueRequestId;
        }

        /// <summary>
        /// The region is the first mapping id and the request id is the second, matching the fields
        /// used for equality.
        /// </summary>
        public int GetMappingID() => regionId;

        public int GetMappingSecondID() => uniqueRequestId;

        #endregion
    }

    [Serializable]
    public struct EntityMappable : IEquatable<EntityMappable>, IMappable
    {
        public Entity Entity;

        public EntityMappable(Entity entity)
        {
            Entity = entity;
        }

        #region INTERAFCES
    
        /// <summary>
        /// Both mapping ids only log an error and return -1, so this type is meant for its Entity
        /// equality and hashing only.
        /// </summary>
        public int GetMappingID()
        {
            UnityEngine.Debug.LogError("EntityMappable is just dummy and not intended te be used like that!");
            return -1;
        }
    
        public int GetMappingSecondID()
        {
            UnityEngine.Debug.LogError("EntityMappable is just dummy and not intended te be used like that!");
            return -1;
        }

        public bool Equals(EntityMappable other)
        {
            return Entity.Equals(other.Entity);
        }

        public override int GetHashCode()
        {
            return Entity.GetHashCode();
        }

        #endregion

        /// <summary>
        /// Lets an Entity be passed directly wherever an EntityMappable is expected.
        /// </summary>
        public static implicit operator EntityMappable(Entity e) => new EntityMappable(e);
    }

    [Serializable]
    public struct FlowFieldKey : IEquatable<FlowFieldKey>
    {
        public int regionId;
        public int targetNeighbour;
        public bool isGoal;
        
        /// <summary>
        /// The target argument is stored as targetNeighbour.
        /// </summary>
        public FlowFieldKey(int regionId, int target, bool isGoal)
        {
            this.regionId = regionId;
            this.targetNeighbour = target;
            this.isGoal = isGoal;
        }

        #region INTERFACES

        [Attributes.ExcludeFromDocs]
        public bool Equals(FlowFieldKey other)
        {
            return regionId == other.regionId && targetNeighbour == other.targetNeighbour && isGoal == other.isGoal;
        }

        [Attributes.ExcludeFromDocs]
        public override int GetHashCode()
        {
            unchecked
            {
                // Same fields and formula as the GenerationRegionData hash, so matching regionId,
                // target and isGoal give equal hashes in both types.
                int hashCode = regionId;
                hashCode = (hashCode * 397) ^ targetNeighbour;
                hashCode = (hashCode * 397) ^ isGoal.GetHashCode();
                return hashCode;
            }
        }

        #endregion
    }
}
