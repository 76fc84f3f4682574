/*
 * Component wrapping one ThreadRandom value in a field named Random.
 */
using Unity.Entities;

namespace Systems
{
    public struct ThreadRandomSingleton : IComponentData
    {
        public ThreadRandom Random;
    }
}
