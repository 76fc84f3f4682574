namespace Utility.EnumsStorage
{
    /// <summary>
    /// Unit trainer kinds; None (also written Non) is no trainer and is skipped by the shop-state loop.
    /// </summary>
    public enum UnitTrainerType
    {
        None = 0,
        Non = None,
        Barracks = 1,
        Stables = 2,
        EngineerGuild = 3,
        SarangaBarracks = 4,
        UndeadZerg = 5,
        UndeadCadaver = 6,
        UndeadExplode = 7,
        UndeadGhost = 8,
        UndeadLich = 9,
        UndeadEngeneer = 10,
        UndeadEpic = 11,
        UndeadPogost = 12
    }
}
