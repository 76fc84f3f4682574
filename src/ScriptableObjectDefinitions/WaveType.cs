namespace ScriptableObjectDefinitions {
    /// <summary>
    /// Stored as a byte. Major = 0.
    /// </summary>
    public enum WaveType : byte {
        Major = 0,
        Minor = 1
    }
}
