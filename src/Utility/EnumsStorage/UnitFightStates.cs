using System;

namespace Utility.EnumsStorage
{
    /// <summary>
    /// Fight-state bits kept in UnitFightState masks. UnitsFightStateSwitchSystem walks bits 1 to 13,
    /// so the thirteen states sit there and bit 0 stays unused.
    /// </summary>
    [Flags]
    public enum UnitFightStates
    {
        None = 0,
        InFight = 1 << 1,
        InHold = 1 << 2,
        InPatrol = 1 << 3,
        InDefend = 1 << 4,
        InForceMove = 1 << 5,
        InForceAttack = 1 << 6,
        InForceCast = 1 << 7,
        InCast = 1 << 8,
        InAttackPoint = 1 << 9,
        InAttackInMove = 1 << 10,
        WithFightTarget = 1 << 11,
        WithCastTarget = 1 << 12,
        WithCommandQueue = 1 << 13
    }
}
