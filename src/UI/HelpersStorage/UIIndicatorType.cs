/*
 * UIIndicatorType lists the warning conditions the UI can show, from missing resources and blocked
 * paths to attacks, disease and cold. It is stored as a short with explicit values 0 to 21 and no
 * gaps. IndicatorObjectData.indicatorType holds one of them.
 */
namespace UI.HelpersStorage
{
    public enum UIIndicatorType : short
    {
        NoFood = 0,
        NoStone = 1,
        NoIron = 2,
        Paused = 3,
        NoTreesInRange = 4,
        NoBerriesInRange = 5,
        CemeteryFull = 6,
        Homeless = 7,
        Disease = 8,
        NoBuilders = 9,
        Corpses = 10,
        Hungry = 11,
        NoPath = 12,
        UnderAttack = 13,
        NoWoodForConsume = 14,
        NoSpiritForConsume = 15,
        Cold = 16,
        NoIronForConsume = 17,
        UndeadDisabled = 18,
        DroughtAndPestilence = 19,
        SarangaRitualPause = 20,
        UndeadSpreader = 21
    }
}
