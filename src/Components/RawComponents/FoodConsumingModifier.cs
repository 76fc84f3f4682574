/*
 * Buffer of food consumption modifiers, each a float value with the affectorEntity that applied
 * it.
 */
using Unity.Entities;

namespace Components.RawComponents
{
    [InternalBufferCapacity(2)]
    public struct FoodConsumingModifier : IBufferElementData
    {
        public float Value;
        public Entity affectorEntity;
    }
}
