using System;

namespace Utility.EnumsStorage
{
    /// <summary>
    /// Direction a region link runs along: a Right link runs along x, a Horizontal one (no Right bit) along y.
    /// </summary>
    [Flags]
    public enum LinkDirection : byte
    {
        Horizontal = 0,
        Right = 1 << 0
    }
}
