/*
 * Event trigger kinds with explicit numbers, so saved values keep their meaning even if members
 * are reordered; None is 0.
 */
namespace ScriptableObjectDefinitions {
    public enum EventTriggerType
    {
        None = 0,
        TimeFromGameStart = 1,
        ObjectCreation = 2,
        ObjectDestroy = 3,
        ObjectDetection = 4,
        ObjectChange = 5,
        ObjectTotalDestroy = 6,
        WaveDestroy = 7,
        CustomInnerSystem = 8,
        ObjectsCounter = 9
    }
}
