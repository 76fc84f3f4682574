namespace Utility.EnumsStorage
{
    /// <summary>
    /// Player resurrection auto-convert parameter; the receiver treats 1 as on.
    /// </summary>
    public enum TogglePlayerResurrectAutoConvert
    {
        TurnOff = 0,
        TurnOn = 1
    }
}
