/*
 * Byte enum of precipitation kinds, with Rain as 0 and Snow as 1.
 */
namespace ScriptableObjectDefinitions {
    public enum PrecipitationType : byte {
        Rain = 0,
        Snow = 1
    }
}
