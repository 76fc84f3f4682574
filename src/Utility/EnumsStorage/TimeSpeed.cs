namespace Utility.EnumsStorage
{
    /// <summary>
    /// Game speed. Increase and Decrease step the byte value within 0 to 3 (Pause to ThirdSpeed); Dirty
    /// marks a speed not applied yet and differs from every real one.
    /// </summary>
    public enum TimeSpeed : byte
    {
        Pause = 0,
        FirstSpeed = 1,
        SecondSpeed = 2,
        ThirdSpeed = 3,
        Stop = 4,
        Dirty = byte.MaxValue
    }
}
