/*
 * Single-bit flags, bits 0 to 14, combined with | to describe a unit selection; 0 means no flag is
 * set.
 */
using System;

namespace Utility.EnumsStorage
{
    /// <summary>
    /// Bits describing the current unit selection.
    /// </summary>
    [Flags]
    public enum SelectedUnitGameState
    {
        HasArmyUnit = 1 << 0,
        /// <summary>
        /// The size bits are separate, so a selection holding units of several sizes sets more than
        /// one of them.
        /// </summary>
        HasSmall = 1 << 1,
        HasMiddle = 1 << 2,
        HasBig = 1 << 3,
        HasSiegeUnits = 1 << 4,
        HasZombies = 1 << 5,
        AvailableDismiss = 1 << 6,
        ShipAvailable = 1 << 7,
        HasNoInAttack = 1 << 8,
        HasNoInForceMove = 1 << 9,
        HasNoInHold = 1 << 10,
        HasNoInPatrol = 1 << 11,
        HasNoPointAttack = 1 << 12,
        HasNoNearestFilter = 1 << 13,
        HasNoStrongestFilter = 1 << 14
    }
}
