using Unity.Entities;

namespace Components.Commands.ResearchCommands
{
    // Research command tags; the research id travels in CommandParameterData.

    public struct CloseResearchCommand : IComponentData
    {
    }

    public struct RunResearchCommand : IComponentData
    {
    }
}
