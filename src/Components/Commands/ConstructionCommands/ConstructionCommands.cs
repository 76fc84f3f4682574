/*
 * Field-less tags; the target building, position or rotation is not held in any of them.
 */
using Unity.Entities;

namespace Components.Commands.ConstructionCommands
{
    // Construction command tags raised from SystemCommandType.

    public struct ConstructionDrawCommand : IComponentData
    {
    }

    public struct ConstructionBuildCommand : IComponentData
    {
    }

    /// <summary>
    /// ConstructionCancelCommand and ConstructionCancelTotalCommand are separate types, so handling
    /// one does not handle the other.
    /// </summary>
    public struct ConstructionCancelCommand : IComponentData
    {
    }

    public struct ConstructionCancelTotalCommand : IComponentData
    {
    }

    public struct ConstructionMoveCommand : IComponentData
    {
    }

    public struct ConstructionRotateCommand : IComponentData
    {
    }

    public struct ConstructionSelectCommand : IComponentData
    {
    }

    /// <summary>
    /// Sits here although the other UIBridgeCommand tags live in Components.Commands; import this
    /// namespace to use it.
    /// </summary>
    public struct UIBridgeCommandCopyBuildingForConstructionCommand : IComponentData
    {
    }
}
