namespace Utility.EnumsStorage
{
    /// <summary>
    /// Display state of a grid button. A button whose data names no state is Active (the building categories, the way
    /// back to them, the pause and gate toggles).
    /// </summary>
    public enum GridButtonState
    {
        Active,
        Empty,
        Inactive,
        AbsoluteInactive,
        Pressed,
        Aura,
        ActivatedAura
    }
}
