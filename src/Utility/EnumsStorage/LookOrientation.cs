using System;

namespace Utility.EnumsStorage
{
    /// <summary>
    /// Sides of a cell or footprint as bits. Up and Down are the map-grid names of Top and Bottom.
    /// </summary>
    [Flags]
    public enum LookOrientation : byte
    {
        None = 0,
        Left = 1 << 0,
        Top = 1 << 1,
        Up = Top,
        Right = 1 << 2,
        Bottom = 1 << 3,
        Down = Bottom,
        All = Left | Top | Right | Bottom
    }
}
