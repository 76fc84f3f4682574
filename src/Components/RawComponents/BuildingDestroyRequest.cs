/*
 * Request to destroy a building, with flags for damage origin, keeping block cells and skipping
 * dust.
 */
using Unity.Entities;

namespace Components.RawComponents
{
    public struct BuildingDestroyRequest : IComponentData
    {
        public bool FromDamage;
        public bool KeepBlockCells;
        public bool WithoutDust;
    }
}
