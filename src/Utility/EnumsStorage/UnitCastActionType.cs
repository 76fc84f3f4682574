namespace Utility.EnumsStorage
{
    /// <summary>
    /// Pending unit cast mode; heal is sent as UnitCastSwitchAction parameter 1. Non and None both mean
    /// no mode.
    /// </summary>
    public enum UnitCastActionType
    {
        None = 0,
        Non = None,
        Heal = 1
    }
}
