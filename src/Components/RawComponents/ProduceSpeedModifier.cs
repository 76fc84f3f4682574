/*
 * Buffer of production speed modifiers, a float value plus affector entity, two kept inline.
 */
using Unity.Entities;

namespace Components.RawComponents
{
    [InternalBufferCapacity(2)]
    public struct ProduceSpeedModifier : IBufferElementData
    {
        public float Value;
        public Entity affectorEntity;
    }
}
