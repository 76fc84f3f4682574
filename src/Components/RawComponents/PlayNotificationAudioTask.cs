/*
 * Audio task naming the notification event type to play.
 */
using System;
using Audio;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.RawComponents
{
    [Serializable]
    public struct PlayNotificationAudioTask : IComponentData
    {
        public NotificationAudioEventType audioEventTypeType;
    }
}
