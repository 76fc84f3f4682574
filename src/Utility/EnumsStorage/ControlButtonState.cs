namespace Utility.EnumsStorage
{
    /// <summary>
    /// State of a control (modifier) button in drag input settings.
    /// </summary>
    public enum ControlButtonState
    {

    }
}
