namespace Utility.EnumsStorage
{
    /// <summary>
    /// Citizen professions, used as byte keys of the per-profession maps. Unemployed comes first: the
    /// priority panel drops the first value and shows a row for every other one, and the per-profession
    /// queries cover every value.
    /// </summary>
    public enum CitizenType : byte
    {
        Unemployed = 0,
        Forester = 1,
        Builder = 2,
        Gravedigger = 3,
        Woodcutter = 4,
        Steelmaker = 5,
        SoulBlacksmith = 6,
        Farmer = 7,
        Fisher = 8,
        InnKeeper = 9,
        WorkShopWorker = 10,
        StoneCutter = 11,
        Doctor = 12,
        Researcher = 13,
        BerryPicker = 14
    }
}
