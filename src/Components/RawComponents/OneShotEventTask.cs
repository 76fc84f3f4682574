/*
 * Audio task for a one-shot map event: the event type, a float parameter and a float3 translation.
 */
using System;
using Audio;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.RawComponents
{
    [Serializable]
    public struct OneShotEventTask : IComponentData
    {
        public MapOneShotEventType type;
        public float parameter;
        public float3 translation;
    }
}
