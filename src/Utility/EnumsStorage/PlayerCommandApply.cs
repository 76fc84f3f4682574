namespace Utility.EnumsStorage
{
    /// <summary>
    /// How a formation command is applied: primary button opening a group, or secondary button.
    /// </summary>
    public enum PlayerCommandApply
    {
        CB_PrimaryOpenGroup = 0,
        CB_Secondary = 1
    }
}
