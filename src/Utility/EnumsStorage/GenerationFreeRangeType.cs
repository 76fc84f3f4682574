namespace Utility.EnumsStorage
{
    /// <summary>
    /// Kind of free range kept clear during map generation.
    /// </summary>
    public enum GenerationFreeRangeType
    {
        Common = 0,
        Tree = 1,
        Bush = 2
    }
}
