using Unity.Entities;

namespace Systems.IndicatorsSystems
{
    // Request to rebuild the radius indicators.

    public struct TriggerRadiusIndicatorBuilders : IComponentData
    {
    }
}
