namespace Utility.EnumsStorage
{
    /// <summary>
    /// Footprint class of a building.
    /// </summary>
    public enum BuildingSize : byte
    {
        Small = 0,
        Medium = 1,
        Large = 2
    }
}
