/*
 * Audio task naming a Unit2dVoiceEventType to play.
 */
using System;
using Audio;
using Unity.Entities;
using Unity.Mathematics;
using Utility.EnumsStorage;

namespace Components.RawComponents
{
    [Serializable]
    public struct Unit2dVoiceAudioTask : IComponentData
    {
        public Unit2dVoiceEventType type;
    }
}
