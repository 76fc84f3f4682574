namespace Utility.EnumsStorage
{
    /// <summary>
    /// Kinds of resource sources on the map.
    /// </summary>
    public enum ResourceSourceType : byte
    {
        Food = 0,
        Stone = 1,
        Iron = 2,
        Fish = 3,
        Meadow = 4,
        Mushroom = 5
    }
}
