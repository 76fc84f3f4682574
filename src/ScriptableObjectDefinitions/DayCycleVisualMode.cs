/*
 * Byte enum choosing whether day, night or both are shown; values are explicit.
 */
namespace ScriptableObjectDefinitions {
    public enum DayCycleVisualMode : byte {
        DayAndNight = 0,
        DayOnly = 1,
        NightOnly = 2
    }
}
