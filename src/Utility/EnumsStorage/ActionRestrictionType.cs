using System;

namespace Utility.EnumsStorage
{
    /// <summary>
    /// Why a player action is shown but not allowed, as bits.
    /// </summary>
    [Flags]
    public enum ActionRestrictionType
    {
        Non = 0,
        CountRestricted = 1 << 0,
        ResourceRestricted = 1 << 1,
        ResearchRestricted = 1 << 2,
        TownHallLevelRestricted = 1 << 3,
        FullHPRestricted = 1 << 4,
        MaxRadiusRestricted = 1 << 5,
        MinRadiusRestricted = 1 << 6,
        NoMarketRestricted = 1 << 7,
        NoTrainerRestricted = 1 << 8,
        TrainerOverloadRestricted = 1 << 9,
        SarangaRitualRestricted = 1 << 10
    }
}
