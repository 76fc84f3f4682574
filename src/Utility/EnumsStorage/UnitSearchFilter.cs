namespace Utility.EnumsStorage
{
    /// <summary>
    /// Target search priority: Defend picks the nearest target, DefendPriority the strongest;
    /// None (the default) does not search, so unit prefabs set Defend.
    /// </summary>
    public enum UnitSearchFilter : byte
    {
        None = 0,
        Defend = 1,
        DefendPriority = 2
    }
}
