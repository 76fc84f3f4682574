/*
 * Buffer of housemate limit modifiers, an integer value plus affector entity, two kept inline.
 */
using Unity.Entities;

namespace Components.RawComponents
{
    [InternalBufferCapacity(2)]
    public struct MaxHousematesModifier : IBufferElementData
    {
        public int Value;
        public Entity affectorEntity;
    }
}
