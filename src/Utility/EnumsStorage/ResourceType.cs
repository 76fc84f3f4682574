namespace Utility.EnumsStorage
{
    /// <summary>
    /// Resource kinds; stored and sent as a byte (action parameters, save data, market deals).
    /// </summary>
    public enum ResourceType : byte
    {
        Food = 0,
        Wood = 1,
        Stone = 2,
        Iron = 3,
        Money = 4,
        Souls = 5,
        Bones = 6,
        Spirit = 7,
        People = 8,
        Gold = 9,
        Meat = 10,
        Corpse = 11,
        DirtyWood = 12,
        Allowance = 13,
        Spreader = 14
    }
}
