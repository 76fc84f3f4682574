namespace Utility.EnumsStorage
{
    /// <summary>
    /// Burial ground auto-convert parameter; the receiver treats 1 as on.
    /// </summary>
    public enum ToggleBurialAutoConvert
    {
        TurnOff = 0,
        TurnOn = 1
    }
}
