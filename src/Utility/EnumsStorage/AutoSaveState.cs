namespace Utility.EnumsStorage
{
    /// <summary>
    /// Autosave interval; the options dropdown index is this byte value (off, 1, 5, 10 ... 30 minutes).
    /// </summary>
    public enum AutoSaveState : byte
    {
        Disable = 0,
        Auto1 = 1,
        Auto5 = 2,
        Auto10 = 3,
        Auto15 = 4,
        Auto20 = 5,
        Auto25 = 6,
        Auto30 = 7
    }
}
