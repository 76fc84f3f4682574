using System;

namespace Utility.EnumsStorage
{
    /// <summary>
    /// Display state of a grid button.
    /// </summary>
    [Flags]
    public enum GridButtonState
    {
        Empty = 0,
        Active = 1 << 0,
        Inactive = 1 << 1,
        AbsoluteInactive = 1 << 2,
        Pressed = 1 << 3,
        Aura = 1 << 4,
        ActivatedAura = Active | Aura
    }
}
