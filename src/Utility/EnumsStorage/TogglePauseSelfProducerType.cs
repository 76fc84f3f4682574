namespace Utility.EnumsStorage
{
    /// <summary>
    /// Self-producer pause parameter; the receiver treats 1 as pause.
    /// </summary>
    public enum TogglePauseSelfProducerType
    {
        Resume = 0,
        Pause = 1
    }
}
