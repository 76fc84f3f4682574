namespace Utility.EnumsStorage
{
    /// <summary>
    /// UnitStateAction values handled with Shift held; PlayerGuard toggles guarding.
    /// </summary>
    public enum UnitStateActionType
    {
        PlayerGuard = 4
    }
}
