namespace Utility.EnumsStorage
{
    /// <summary>
    /// Parameter type of unit actions; the parameter arrives as a number.
    /// </summary>
    public enum UnitActionParameterType
    {

    }
}
