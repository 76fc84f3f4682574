using System;

namespace Utility.EnumsStorage
{
    /// <summary>
    /// One bit per squad slot 0 to 7; a unit's squad mask is their union.
    /// </summary>
    [Flags]
    public enum SquadMarkerType
    {
        Squad0 = 1 << 0,
        Squad1 = 1 << 1,
        Squad2 = 1 << 2,
        Squad3 = 1 << 3,
        Squad4 = 1 << 4,
        Squad5 = 1 << 5,
        Squad6 = 1 << 6,
        Squad7 = 1 << 7
    }
}
