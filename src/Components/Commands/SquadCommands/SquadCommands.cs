using Unity.Entities;

namespace Components.Commands.SquadCommands
{
    // Squad command tags; the squad marker travels in CommandParameterData.

    public struct SquadAddCommand : IComponentData
    {
    }

    public struct SquadCreateCommand : IComponentData
    {
    }

    public struct SquadRemoveCommand : IComponentData
    {
    }
}
