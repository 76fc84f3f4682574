namespace Utility.EnumsStorage
{
    /// <summary>
    /// Target search priority: Defend picks the nearest target, DefendPriority the strongest.
    /// </summary>
    public enum UnitSearchFilter : byte
    {
        Defend = 0,
        DefendPriority = 1
    }
}
