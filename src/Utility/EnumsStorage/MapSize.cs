namespace Utility.EnumsStorage
{
    /// <summary>
    /// Map size class used to sort missions.
    /// </summary>
    public enum MapSize
    {

    }
}
