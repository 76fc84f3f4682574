namespace Utility.EnumsStorage
{
    /// <summary>
    /// Value of the death ray sound's "Ray_State" parameter; a ray's sound starts in Trace.
    /// </summary>
    public enum DeathRayState
    {
        Trace = 0
    }
}
