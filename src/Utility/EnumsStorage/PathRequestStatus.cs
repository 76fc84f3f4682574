namespace Utility.EnumsStorage
{
    /// <summary>
    /// State of an agent's path request. Idle and Standing name the same resting state as Stand,
    /// Success the same as PathReady.
    /// </summary>
    public enum PathRequestStatus : byte
    {
        Stand = 0,
        Idle = Stand,
        Standing = Stand,
        ReadyToRequest = 1,
        Requested = 2,
        PathReady = 3,
        Success = PathReady,
        Invalid = 4
    }
}
