using System;
using Unity.Entities;

namespace Components
{
    /// <summary>
    /// Timing state for a building that produces on its own; paused is a separate flag from the
    /// tick time.
    /// </summary>
    [Serializable]
    public struct SelfProducer : IComponentData
    {
        /// <summary>
        /// Game time of the next production tick, on the same clock as the other time fields.
        /// </summary>
        public float nextProduceTick;
        public bool paused;
    }
}
