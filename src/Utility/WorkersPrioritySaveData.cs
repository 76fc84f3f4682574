using System;
using Unity.Entities;
using Utility.EnumsStorage;

namespace Utility
{
    /// <summary>
    /// Saved form of one WorkersPriorityBuffer element; it has the same layout, so the priority
    /// buffer is reinterpreted to and from it.
    /// </summary>
    [Serializable]
    public struct WorkersPrioritySaveData : IBufferElementData
    {
        public CitizenType type;
    }
}
