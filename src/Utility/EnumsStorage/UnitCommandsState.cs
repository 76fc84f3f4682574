namespace Utility.EnumsStorage
{
    /// <summary>
    /// Kind of a unit point command.
    /// </summary>
    public enum UnitCommandsState
    {

    }
}
