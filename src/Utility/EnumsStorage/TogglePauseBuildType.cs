namespace Utility.EnumsStorage
{
    /// <summary>
    /// Construction pause parameter; the receiver treats 1 as pause.
    /// </summary>
    public enum TogglePauseBuildType
    {
        Resume = 0,
        Pause = 1
    }
}
