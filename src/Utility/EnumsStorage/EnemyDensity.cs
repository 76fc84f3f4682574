namespace Utility.EnumsStorage
{
    /// <summary>
    /// Enemy density of a mission, used as a menu filter.
    /// </summary>
    public enum EnemyDensity
    {
        Undefined = 0,
        No = 1,
        Low = 2,
        Medium = 3,
        High = 4
    }
}
