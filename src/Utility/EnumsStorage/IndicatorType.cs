using System;

namespace Utility.EnumsStorage
{
    /// <summary>
    /// Object indicator bits. The indicator counters walk bits 0 to 19 in order, which also fixes the
    /// order of the indicator views.
    /// </summary>
    [Flags]
    public enum IndicatorType
    {
        NoFood = 1 << 0,
        NoStone = 1 << 1,
        NoIron = 1 << 2,
        Paused = 1 << 3,
        NoTreesInRange = 1 << 4,
        NoBerriesInRange = 1 << 5,
        CemeteryFull = 1 << 6,
        Homeless = 1 << 7,
        Disease = 1 << 8,
        NoBuilders = 1 << 9,
        NoPath = 1 << 10,
        NoWoodForConsume = 1 << 11,
        NoSpiritForConsume = 1 << 12,
        NoIronForConsume = 1 << 13,
        UndeadDisabled = 1 << 14,
        DroughtAndPestilence = 1 << 15,
        SarangaRitualPause = 1 << 16,
        StorageFull = 1 << 17,
        FoodStorageFull = 1 << 18,
        BonesStorageFull = 1 << 19
    }
}
