using System;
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

        public EntityMappingRef(int referenceId)
        {
            this.referenceId = referenceId;
        }
    }
}
