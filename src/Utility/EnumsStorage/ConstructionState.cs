using System;

namespace Utility.EnumsStorage
{
    /// <summary>
    /// Construction progress bits of a construction work collector.
    /// </summary>
    [Flags]
    public enum ConstructionState : byte
    {
        None = 0,
        NotStarted = 1 << 0,
        Started = 1 << 1,
        InProgress = 1 << 2,
        Done = 1 << 3
    }
}
