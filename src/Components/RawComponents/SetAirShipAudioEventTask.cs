/*
 * Audio task carrying a float parameter for the air ship audio event.
 */
using Audio;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.RawComponents
{
    public struct SetAirShipAudioEventTask : IComponentData
    {
        public float parameter;
    }
}
