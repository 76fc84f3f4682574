namespace Utility.EnumsStorage
{
    /// <summary>
    /// Unit faction filter; All is the last entry of the faction icon list and matches every faction.
    /// </summary>
    public enum UnitFaction
    {
        All = 6
    }
}
