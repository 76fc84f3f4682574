namespace Utility.EnumsStorage
{
    /// <summary>
    /// Armor classes, one row of the armor/weapon damage matrix each.
    /// </summary>
    public enum ArmorType
    {
        NoArmor = 0,
        HeavyArmor = 1,
        MachinesArmor = 2,
        Fortress = 3,
        CitizenBuilding = 4
    }
}
