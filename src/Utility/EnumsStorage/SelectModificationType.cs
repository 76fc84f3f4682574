namespace Utility.EnumsStorage
{
    /// <summary>
    /// How a border selection changes the current one.
    /// </summary>
    public enum SelectModificationType
    {
        SetSelection = 0,
        AddSelection = 1,
        RemoveSelection = 2
    }
}
