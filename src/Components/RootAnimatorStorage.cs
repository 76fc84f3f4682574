/*
 * Buffer element holding one animated entity. Up to five are stored inside the chunk, and an
 * explicit cast wraps an Entity.
 */
using Unity.Entities;
using Utility;

namespace Components
{
    [InternalBufferCapacity(5)]
    public struct RootAnimatorStorage : IBufferElementData
    {
        public Entity animatedObject;

        public static explicit operator RootAnimatorStorage(Entity e)
        {
            return new RootAnimatorStorage {animatedObject = e};
        }
    }
}
