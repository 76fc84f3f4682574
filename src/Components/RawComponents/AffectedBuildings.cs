/*
 * Buffer of building entity references; up to 20 elements are stored inline in the chunk before
 * the buffer moves to heap memory.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    [InternalBufferCapacity(20)]
    public struct AffectedBuildings : IBufferElementData
    {
        public Entity referenceToBuilding;
    }
}
