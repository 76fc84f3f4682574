namespace Utility.EnumsStorage
{
    /// <summary>
    /// Building kinds of the shop and the producer statistics.
    /// </summary>
    public enum BuildingType
    {
        SawmillHouse = 0,
        ForesterHouse = 1,
        StoneMine = 2,
        IronMine = 3,
        SoulStoneMine = 4,
        BerryPickerHouse = 5,
        FisherHouse = 6,
        Farm = 7,
        BuildersHouse = 8,
        Cemetery = 9,
        Tower = 10,
        SmallTower = 11,
        BigTower = 12,
        Wall = 13,
        Gate = 14,
        EnemyLowPriority = 15
    }
}
