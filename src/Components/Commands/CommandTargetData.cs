/*
 * Component that links a command to a target entity through one Entity field.
 */
using System;
using Unity.Entities;

namespace Components.Commands
{
    [Serializable]
    public struct CommandTargetData : IComponentData
    {
        public Entity value;
    }
}
