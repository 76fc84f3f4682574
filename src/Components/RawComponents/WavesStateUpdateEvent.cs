/*
 * Event for a waves state update, with a flag to also remove indicators.
 */
using Unity.Entities;

namespace Components.RawComponents
{
    public struct WavesStateUpdateEvent : IComponentData
    {
        public bool WithIndicatorsRemove;
    }
}
