/*
 * Byte enum for health increase mode, either None (0) or Infinite (1).
 */
namespace ScriptableObjectDefinitions {
    public enum HealthIncreaseMode : byte {
        None = 0,
        Infinite = 1,
    }
}
