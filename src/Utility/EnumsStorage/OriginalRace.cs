namespace Utility.EnumsStorage
{
    /// <summary>
    /// Voice race of a unit.
    /// </summary>
    public enum OriginalRace : byte
    {
        Native = 0
    }
}
