/*
 * Singleton for session time: night intensity, scaled and unscaled elapsed time, the previous
 * frame's elapsed time, the current and last time speed, and a dirty flag.
 */
using System;
using Unity.Entities;
using Utility.EnumsStorage;

namespace Components.SingletonComponents
{
    [Serializable]
    public struct CurrentSessionTimeSingleton : IComponentData
    {
        public float nightIntensity;
        public float elapsedTime;
        public float elapsedTimeUnscaled;
        public float previousFrameElapsedTime;
        public TimeSpeed timeSpeed;
        public TimeSpeed lastTimeSpeed;
        public bool dirty;
    }
}
