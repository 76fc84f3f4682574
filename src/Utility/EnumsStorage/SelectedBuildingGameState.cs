/*
 * Single-bit flags, bits 0 to 10, that combine with | and are tested with & to describe a building
 * selection; no member is zero, so 0 means no flag is set.
 */
using System;

namespace Utility.EnumsStorage
{
    /// <summary>
    /// Bits describing the current building selection.
    /// </summary>
    [Flags]
    public enum SelectedBuildingGameState
    {
        HasTownHall = 1 << 0,
        HasUnitOnTower = 1 << 1,
        HasSiegeUnits = 1 << 2,
        HasZombiesConverter = 1 << 3,
        AnyGatesOpened = 1 << 4,
        HasNoInAttack = 1 << 5,
        HasNoPointAttack = 1 << 6,
        HasNoNearestFilter = 1 << 7,
        HasNoStrongestFilter = 1 << 8,
        HasNotMaxWorkRadius = 1 << 9,
        HasNotMinWorkRadius = 1 << 10
    }
}
