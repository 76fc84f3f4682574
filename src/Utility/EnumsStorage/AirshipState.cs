/*
 * Byte-sized market airship states with hand-set numbers that skip 3 and 4, so a number is not a
 * position.
 */
namespace Utility.EnumsStorage
{
    /// <summary>
    /// Market airship states.
    /// </summary>
    public enum AirshipState : byte
    {
        NotExist = 0,
        ForwardFlight = 1,
        Unloading = 2,
        ReadyToDeal = 5,
        WaitingForEmptyStorage = 6,
        WaitingForRepeat = 7,
        BackFlight = 8,
        Stop = 9,
        Flee = 10,
        Fall = 11
    }
}
