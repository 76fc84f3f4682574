// Stand-in for the Twitch SDK's event types (TwitchSDK.Interop): the raid and subscription events the game reads.
namespace TwitchSDK.Interop
{
    public class ChannelRaidEvent
    {
        public string FromBroadcasterName { get; set; }

        public long Viewers { get; set; }
    }

    public class ChannelSubscribeEvent
    {
        public string UserDisplayName { get; set; }
    }
}
