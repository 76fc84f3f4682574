namespace Utility.EnumsStorage
{
    /// <summary>
    /// Health bar mode; the options dropdown index is this byte value.
    /// </summary>
    public enum BarShowMode : byte
    {
        PressShow = 0,
        ToggleShow = 1
    }
}
