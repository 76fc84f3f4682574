/*
 * Task component asking for an action sound; it carries only the ActionAudioEventType to play.
 */
using System;
using Audio;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct PlayActionAudioTask : IComponentData
    {
        public ActionAudioEventType audioActionAudioType;

        public PlayActionAudioTask(ActionAudioEventType audioActionAudioType)
        {
            this.audioActionAudioType = audioActionAudioType;
        }
    }
}
