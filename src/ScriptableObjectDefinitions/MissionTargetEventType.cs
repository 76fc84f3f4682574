/*
 * Byte enum of mission outcomes: Win, Lose and WinSilently.
 */
namespace ScriptableObjectDefinitions {
    public enum MissionTargetEventType : byte {
        Win = 0,
        Lose = 1,
        WinSilently = 2
    }
}
