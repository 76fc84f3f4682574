namespace Utility.EnumsStorage
{
    /// <summary>
    /// Input source groups.
    /// </summary>
    public enum InputGroupType
    {
        UI = 0
    }
}
