namespace Utility.EnumsStorage
{
    /// <summary>
    /// Tower place size a unit needs; Non (0) means the unit does not fit a tower. Tower places keep it
    /// as a byte mark.
    /// </summary>
    public enum UnitTowerSize : byte
    {
        Non = 0,
        Small = 1,
        Middle = 2,
        Big = 3
    }
}
