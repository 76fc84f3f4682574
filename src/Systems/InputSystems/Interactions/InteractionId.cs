/*
 * Identifies an interaction as a key binding paired with an event type, with value equality and a
 * matching hash so it can serve as a dictionary or hash-map key.
 */
using System;
using Systems.InputSystems.Raw;

namespace Systems.InputSystems.Interactions
{
    [Serializable]
    public readonly struct InteractionId : IEquatable<InteractionId>
    {
        public readonly RawKeyBinding KeyBinding;
        public readonly InteractionEventType EventType;

        public InteractionId(RawKeyBinding keyBinding, InteractionEventType eventType)
        {
            KeyBinding = keyBinding;
            EventType = eventType;
        }

        public bool Equals(InteractionId other)
        {
            return KeyBinding.Equals(other.KeyBinding) && EventType == other.EventType;
        }

        public override bool Equals(object obj)
        {
            return obj is InteractionId other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Both parts feed the hash, so ids equal under Equals always hash alike; the event
            // type is cast to byte before the XOR.
            return (KeyBinding.GetHashCode() * 397) ^ (byte)EventType;
        }
    }
}
