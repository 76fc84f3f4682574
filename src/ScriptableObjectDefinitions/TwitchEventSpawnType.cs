/*
 * Byte enum of spawn kinds: None, Regular and Alternate, numbered 0–2.
 */
namespace ScriptableObjectDefinitions {
    public enum TwitchEventSpawnType : byte {
        None = 0,
        Regular = 1,
        Alternate = 2
    }
}
