/*
 * Byte enum choosing between Default (0) and Custom (1) prediction.
 */
namespace ScriptableObjectDefinitions
{
    public enum PredictionMode : byte
    {
        Default = 0,
        Custom = 1
    }
}
