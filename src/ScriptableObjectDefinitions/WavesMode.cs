/*
 * Byte enum of wave modes, numbered from 0 to 4.
 */
namespace ScriptableObjectDefinitions {
    public enum WavesMode : byte {
        Finite = 0,
        Infinite = 1,
        TriggerOnly = 2,
        Sandbox = 3,
        Expedition = 4
    }
}
