namespace Utility.EnumsStorage
{
    /// <summary>
    /// Ambient audio buses outside AmbienceSoundParameters, sent through the same byte parameter; Birds
    /// follows the six ambience parameters, and the audio bridge has no case for it.
    /// </summary>
    public enum AudioBusType : byte
    {
        Birds = 6
    }
}
