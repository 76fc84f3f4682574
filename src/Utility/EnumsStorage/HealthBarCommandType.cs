namespace Utility.EnumsStorage
{
    /// <summary>
    /// Health bar key action parameter.
    /// </summary>
    public enum HealthBarCommandType
    {
        Press = 0,
        Tap = 1
    }
}
