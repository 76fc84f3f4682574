using Unity.Entities;
using UnityEngine;

namespace Audio
{
    //This structure holds data about an event to later be queued
    public struct NotificationEventData
    {
        public float length;
        public int priority;

        /// <summary>
        /// The type argument is only passed to the lookup, whose outputs are discarded; the stored
        /// length is always eventLength, never a value derived from the type.
        /// </summary>
        public NotificationEventData(NotificationAudioEventType type, int priority, float eventLength)
        {
            AudioManager.SetNotificationEventArguments(type, out _, out _, out _);
            length = eventLength;
            this.priority = priority;
            
        }
    }
}
