/*
 * Byte enum of Twitch poll stages, not started, started and finished, numbered from zero.
 */
using Unity.Entities;

namespace Components.SingletonComponents
{
    public enum TwitchPollState: byte
    {
        NotStarted = 0,
        Started,
        Finished
    }
}
