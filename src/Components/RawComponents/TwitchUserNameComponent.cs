/*
 * Twitch user name in a fixed 64-byte string, plus a flag marking the streamer.
 */
using System;
using Unity.Collections;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct TwitchUserNameComponent : IComponentData
    {
        public FixedString64Bytes value;
        public bool streamer;
    }
}
