/*
 * Wraps a player action type so it can key hash maps, converting implicitly to and from the enum
 * so either form can be passed.
 */
using System;

namespace Systems.InputSystems.PlayerActionGroups
{
    [Serializable]
    public readonly struct PlayerActionId : IEquatable<PlayerActionId>
    {
        public readonly PlayerActionType ActionType;

        public PlayerActionId(PlayerActionType actionType)
        {
            ActionType = actionType;
        }

        public static implicit operator PlayerActionType(PlayerActionId x)
        {
            return x.ActionType;
        }
        
        public static implicit operator PlayerActionId(PlayerActionType x)
        {
            return new PlayerActionId(x);
        }

        public bool Equals(PlayerActionId other)
        {
            return ActionType == other.ActionType;
        }

        public override bool Equals(object obj)
        {
            return obj is PlayerActionId other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Depends only on the enum value, matching Equals, which compares nothing else.
            return (int)ActionType * 397;
        }
    }
}
