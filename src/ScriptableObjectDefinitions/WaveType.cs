namespace ScriptableObjectDefinitions {
    /// <summary>
    /// Stored as a byte. Major = 0.
    /// </summary>
    public enum WaveType : byte {
        Major = 0,
        Minor = 1,
        /// <summary>
        /// Waves added at run time rather than from the mission's wave list.
        /// </summary>
        Dynamic = 2
    }
}
