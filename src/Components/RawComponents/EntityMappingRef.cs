using System;
using Unity.Collections;
using Unity.Entities;

namespace Components.RawComponents
{
    /// <summary>
    /// Holds an integer id that refers to an entry in an entity mapping.
    /// </summary>
    [Serializable]
    public struct EntityMappingRef : IComponentData
    {
        public int referenceId;

        /// <summary>The reference ids of the other members of the entity's LinkedEntityGroup, when it is the group root.</summary>
        public NativeList<int> linkedReferences;

        public EntityMappingRef(int referenceId)
        {
            this.referenceId = referenceId;
        }
    }
}
