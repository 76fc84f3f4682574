/*
 * Byte enum of indicator actions: Show, Hide and Update, numbered 0–2.
 */
namespace ScriptableObjectDefinitions {
    public enum WaveIndicatorState : byte {
        Show,
        Hide,
        Update
    }
}
