/*
 * Marks a wave unit as disabled, with an integer 2D direction.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Components.RawComponents
{
    [System.Serializable]
    public struct WaveUnitDisabled : IComponentData
    {
        public int2 direction;
    }
}
