/*
 * Audio task carrying a float parameter for the death ray audio event.
 */
using Unity.Entities;

namespace Components.RawComponents
{
    public struct SetDeathRayAudioEventTask : IComponentData
    {
        public float parameter;
    }
}
