/*
 * Byte enum of repeat kinds: None, Finite and Infinite, numbered 0–2.
 */
namespace ScriptableObjectDefinitions {
    public enum RepeatType : byte {
        None = 0,
        Finite = 1,
        Infinite = 2
    }
}
