/*
 * Tree clearing area: a 2D size, or a circle flag with a radius.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Components
{
    public struct TreeCleaner : IComponentData
    {
        public float2 size;
        public bool circle;
        public float radius;
    }
}
