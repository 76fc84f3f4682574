namespace Utility.EnumsStorage
{
    /// <summary>
    /// Parameter type of the building selection action; the parameter arrives as a number.
    /// </summary>
    public enum SelectBuildingType
    {

    }
}
