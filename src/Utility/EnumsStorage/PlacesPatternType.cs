namespace Utility.EnumsStorage
{
    /// <summary>
    /// Layout pattern of a building's unit places.
    /// </summary>
    public enum PlacesPatternType : byte
    {
        Tower = 0,
        BigTower = 1,
        SinglePlaceTower = 2,
        Gate = 3,
        BigGate = 4,
        Barrack = 5,
        TownHall = 6,
        Ship = 7
    }
}
