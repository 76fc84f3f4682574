/*
 * Component linking an entity to a tower place entity.
 */
using Unity.Entities;

namespace Components
{
    public struct TowerPlaceReference : IComponentData
    {
        public Entity Value;
    }
}
