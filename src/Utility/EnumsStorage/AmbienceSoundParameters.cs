namespace Utility.EnumsStorage
{
    /// <summary>
    /// Ambient sound parameters carried as the byte of AmbientParameterChangeAudioTask.
    /// </summary>
    public enum AmbienceSoundParameters : byte
    {
        DayTime = 0,
        Height = 1,
        Sea = 2,
        Swamp = 3,
        Tropic = 4,
        Cave = 5
    }
}
