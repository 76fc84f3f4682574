namespace Utility.EnumsStorage
{
    /// <summary>
    /// Positional voice events.
    /// </summary>
    public enum Unit3dVoiceEventType : byte
    {
        Hit = 0,
        Damaged = 1,
        Die = 2
    }
}
