/*
 * Byte enum of disaster kinds, with None as 0 for no disaster.
 */
namespace ScriptableObjectDefinitions {
    public enum DisasterType : byte {
        None = 0,
        DeadlyCold = 1,
        DroughtAndPestilence = 2,
        SarangaRituals = 3
    }
}
