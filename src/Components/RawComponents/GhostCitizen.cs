/*
 * Links ghost entities to a unit in both directions: GhostCitizen stores its rootUnit, and a
 * buffer element type lists ghost entities.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.RawComponents
{
    [Serializable]
    public struct GhostCitizen : IComponentData
    {
        public Entity rootUnit;

        public GhostCitizen(Entity rootUnit)
        {
            this.rootUnit = rootUnit;
        }
    }

    /// <summary>
    /// A capacity of zero stores no elements inside the chunk; once the buffer holds elements, they
    /// live in a separate heap allocation.
    /// </summary>
    [InternalBufferCapacity(0)]
    public struct GhostCitizenReference : IBufferElementData
    {
        public Entity ghost;

        public GhostCitizenReference(Entity ghost)
        {
            this.ghost = ghost;
        }
    }
}
