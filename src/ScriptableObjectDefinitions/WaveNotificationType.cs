/*
 * Byte enum of wave notification styles, numbered 0–3.
 */
namespace ScriptableObjectDefinitions {
    public enum WaveNotificationType : byte {
        Default = 0,
        AllSides = 1,
        DefaultWithIncreaseAlert = 2,
        AllSidesWithIncreaseAlert = 3
    }
}
