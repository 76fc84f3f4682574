namespace Utility.EnumsStorage
{
    /// <summary>
    /// How pickables of a spawn entry are placed.
    /// </summary>
    public enum PickableSpawnType
    {
        Random = 0,
        GroupRandom = 1
    }
}
