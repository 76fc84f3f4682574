namespace Utility.EnumsStorage
{
    /// <summary>
    /// Collision rule between two units.
    /// </summary>
    public enum CollisionType
    {
        Non = 0,
        Soft = 1,
        Hard = 2,
        Group = 3,
        EnemyGroup = 4
    }
}
