using System;

namespace Utility.EnumsStorage
{
    /// <summary>
    /// Direction a region link runs along: a Horizontal (Right) link runs along x, any other along y.
    /// </summary>
    [Flags]
    public enum LinkDirection : byte
    {
        Vertical = 0,
        Horizontal = 1 << 0,
        Right = Horizontal
    }
}
