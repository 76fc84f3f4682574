/*
 * Audio task naming a Unit3dVoiceEventType to play.
 */
using System;
using Audio;
using Unity.Entities;
using Unity.Mathematics;
using Utility.EnumsStorage;

namespace Components.RawComponents
{
    [Serializable]
    public struct Unit3dVoiceAudioTask : IComponentData
    {
        public Unit3dVoiceEventType type;
    }
}
