namespace Utility.EnumsStorage
{
    /// <summary>
    /// How an info-panel value compares with its base.
    /// </summary>
    public enum InfoParameterType
    {
        Normal = 0,
        Increased = 1,
        Decreased = 2,
        Boosted = 3,
        Debuffed = 4
    }
}
