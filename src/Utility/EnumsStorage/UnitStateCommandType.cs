namespace Utility.EnumsStorage
{
    /// <summary>
    /// Unit state commands (UnitStateAction parameter): Defend and DefendPriority set the
    /// nearest/strongest search filter; the grid button sends 1 to switch to the strongest.
    /// </summary>
    public enum UnitStateCommandType
    {
        Defend = 0,
        DefendPriority = 1,
        Hold = 2,
        Stop = 3
    }
}
