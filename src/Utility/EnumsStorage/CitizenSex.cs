namespace Utility.EnumsStorage
{
    /// <summary>
    /// Value of a citizen sound's "Citizen_type" parameter.
    /// </summary>
    public enum CitizenSex
    {
        Man = 0,
        Woman = 1
    }
}
