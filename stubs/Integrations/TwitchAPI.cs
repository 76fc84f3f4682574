// Stand-in for the studio's Twitch integration facade (.Integrations.Runtime, .Services.Twitch): Twitch is an outside service that is not rebuilt, so it is not connected until a caller connects it and feeds it events or chat.
using System.Collections.Generic;
using Door407.Integrations.Runtime.Services.Twitch;
using TwitchSDK.Interop;
using Unity.Entities;

namespace Door407.Integrations.Runtime
{
    public class TwitchAPI
    {
        private static bool _connected;

        public static TwitchAPI Instance { get; } = new TwitchAPI();

        /// <summary>The game is built with a Twitch integration.</summary>
        public static bool IntegrationEnabled => true;

        /// <summary>True only while connected, through <see cref="Connect"/>.</summary>
        public static bool IntegrationReady => _connected;

        public static bool PartialIntegrationReady => _connected;

        public static string LoginName { get; private set; } = string.Empty;

        public static TwitchEventsService EventsService { get; } = new TwitchEventsService();

        public static TwitchChatService ChatService { get; } = new TwitchChatService();

        /// <summary>Switching the integration off drops the connection; switching it on cannot log in to Twitch.</summary>
        public static void SetIntegration(bool enabled)
        {
            if (!enabled)
            {
                Disconnect();
            }
        }

        /// <summary>Makes the integration ready as if logged in to Twitch as <paramref name="loginName"/>.</summary>
        public static void Connect(string loginName)
        {
            _connected = true;
            LoginName = loginName ?? string.Empty;
        }

        /// <summary>Drops the connection and everything queued on it.</summary>
        public static void Disconnect()
        {
            _connected = false;
            LoginName = string.Empty;
            EventsService.Clear();
            ChatService.Clear();
        }

        /// <summary>No Twitch viewer has an avatar among the warriors.</summary>
        public Entity GetAvatarForWarrior(Entity warrior)
        {
            return Entity.Null;
        }
    }
}

namespace Door407.Integrations.Runtime.Services.Twitch
{
    [System.Flags]
    public enum TwitchEventTypes
    {
        None = 0,
        RaidEvents = 1,
        SubscribeEvents = 2
    }

    /// <summary>Queues the channel events fed to it, for the kinds the game has subscribed to, until the game takes them.</summary>
    public sealed class TwitchEventsService
    {
        private readonly Queue<ChannelRaidEvent> _raids = new Queue<ChannelRaidEvent>();
        private readonly Queue<ChannelSubscribeEvent> _subscriptions = new Queue<ChannelSubscribeEvent>();

        public TwitchEventTypes CurrentSubscriptionMask { get; private set; }

        public void SubscribeToEvents(TwitchEventTypes types)
        {
            CurrentSubscriptionMask |= types;
        }

        public void UnsubscribeFromEvents(TwitchEventTypes types)
        {
            CurrentSubscriptionMask &= ~types;
        }

        /// <summary>Delivers a raid, as Twitch would while connected and subscribed to raids; returns whether it was queued.</summary>
        public bool FeedRaidEvent(ChannelRaidEvent raidEvent)
        {
            if (!TwitchAPI.IntegrationReady || (CurrentSubscriptionMask & TwitchEventTypes.RaidEvents) == 0)
            {
                return false;
            }

            _raids.Enqueue(raidEvent);
            return true;
        }

        /// <summary>Delivers a subscription, as Twitch would while connected and subscribed to them; returns whether it was queued.</summary>
        public bool FeedSubscribeEvent(ChannelSubscribeEvent subscribeEvent)
        {
            if (!TwitchAPI.IntegrationReady || (CurrentSubscriptionMask & TwitchEventTypes.SubscribeEvents) == 0)
            {
                return false;
            }

            _subscriptions.Enqueue(subscribeEvent);
            return true;
        }

        public bool TryGetNextRaidEvent(out ChannelRaidEvent raidEvent)
        {
            return _raids.TryDequeue(out raidEvent);
        }

        public bool TryGetNextSubscribeEvent(out ChannelSubscribeEvent subscribeEvent)
        {
            return _subscriptions.TryDequeue(out subscribeEvent);
        }

        internal void Clear()
        {
            _raids.Clear();
            _subscriptions.Clear();
        }
    }

    /// <summary>Queues the chat messages fed to it while chat is tracked, until the game takes them.</summary>
    public sealed class TwitchChatService
    {
        private readonly Queue<(string content, string metadata)> _messages = new Queue<(string content, string metadata)>();

        public bool ChatMessagesTrackingActive { get; private set; }

        public void StartTrackChat()
        {
            ChatMessagesTrackingActive = true;
        }

        public void StopTrackChat()
        {
            ChatMessagesTrackingActive = false;
            _messages.Clear();
        }

        /// <summary>
        /// Delivers a chat message while connected and tracking; <paramref name="metadata"/> is the IRC prefix
        /// of the sender, such as ":viewer!viewer@viewer.tmi.twitch.tv". Returns whether it was queued.
        /// </summary>
        public bool FeedMessage(string content, string metadata)
        {
            if (!TwitchAPI.IntegrationReady || !ChatMessagesTrackingActive)
            {
                return false;
            }

            _messages.Enqueue((content, metadata));
            return true;
        }

        public bool TryGetNextMessageWithMetadata(ref string content, ref string metadata)
        {
            if (!_messages.TryDequeue(out var message))
            {
                return false;
            }

            content = message.content;
            metadata = message.metadata;
            return true;
        }

        internal void Clear()
        {
            ChatMessagesTrackingActive = false;
            _messages.Clear();
        }
    }
}
