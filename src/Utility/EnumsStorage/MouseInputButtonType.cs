namespace Utility.EnumsStorage
{
    /// <summary>
    /// Mouse button in drag input settings.
    /// </summary>
    public enum MouseInputButtonType
    {

    }
}
