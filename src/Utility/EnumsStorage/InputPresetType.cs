namespace Utility.EnumsStorage
{
    /// <summary>
    /// Input preset; the options dropdown index is this byte value (default first, alternative second).
    /// </summary>
    public enum InputPresetType : byte
    {
        Default = 0,
        Alternative = 1
    }
}
