namespace Utility.EnumsStorage
{
    /// <summary>
    /// Aura buttons of aura buildings.
    /// </summary>
    public enum BuildingAuraType
    {
        Fountain = 0,
        Fountain2 = 1,
        Tavern = 2,
        Workshop = 3,
        BurialImprover = 4
    }
}
