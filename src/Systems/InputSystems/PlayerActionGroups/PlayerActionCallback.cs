/*
 * Pairs a player action with an integer parameter that defaults to -1 when none is given; two
 * callbacks match only when both parts are equal, and the hash combines both.
 */
using System;

namespace Systems.InputSystems.PlayerActionGroups
{
    [Serializable]
    public readonly struct PlayerActionCallback : IEquatable<PlayerActionCallback>
    {
        public readonly PlayerActionId ActionId;
        public readonly int Parameter;

        public PlayerActionCallback(PlayerActionId actionId, int parameter = -1)
        {
            ActionId = actionId;
            Parameter = parameter;
        }

        public PlayerActionCallback(PlayerActionType actionType, int parameter = -1)
        {
            // Lets callers pass the action type directly; it is wrapped in the same way as the
            // implicit conversion on PlayerActionId.
            ActionId = new PlayerActionId(actionType);
            Parameter = parameter;
        }

        public bool Equals(PlayerActionCallback other)
        {
            return ActionId.Equals(other.ActionId) && Parameter == other.Parameter;
        }

        public override bool Equals(object obj)
        {
            return obj is PlayerActionCallback other && Equals(other);
        }

        public override int GetHashCode()
        {
            return (ActionId.GetHashCode() * 397) ^ Parameter;
        }
    }
}
