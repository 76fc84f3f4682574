/*
 * Field-less selection tags; screen rectangles, IDs or targets, where a command uses them, are not
 * stored in the tag.
 */
using Unity.Entities;

namespace Components.Commands.SelectionCommands
{
    // Selection command tags raised from SystemCommandType.

    public struct BorderPreSelectCommand : IComponentData
    {
    }

    public struct BorderSelectCommand : IComponentData
    {
    }

    public struct ClickUIIndicatorLeftCommand : IComponentData
    {
    }

    public struct ClickUIIndicatorRightCommand : IComponentData
    {
    }

    public struct ClickUIInfoPropertyLeftCommand : IComponentData
    {
    }

    /// <summary>
    /// The ID-based deselect variants carry no ID field; the tag type alone says which of the four
    /// deselect actions is asked for.
    /// </summary>
    public struct DeselectAllButIDCommand : IComponentData
    {
    }

    public struct DeselectAllCommand : IComponentData
    {
    }

    public struct DeselectAllWithIDCommand : IComponentData
    {
    }

    public struct DeselectOneWithIDCommand : IComponentData
    {
    }

    public struct FastSelectScreenTypeCommand : IComponentData
    {
    }

    public struct ObjectSelectCommand : IComponentData
    {
    }

    public struct SelectNextBuildingCommand : IComponentData
    {
    }

    /// <summary>
    /// Add, set and toggle screen-type selection are three distinct tags, and each needs its own
    /// handling.
    /// </summary>
    public struct SelectScreenTypeAddCommand : IComponentData
    {
    }

    public struct SelectScreenTypeCommand : IComponentData
    {
    }

    public struct SelectScreenTypeToggleCommand : IComponentData
    {
    }

    public struct SelectScreenUnitCommand : IComponentData
    {
    }

    public struct SelectSquadCommand : IComponentData
    {
    }

    public struct SelectTotalBuildingCommand : IComponentData
    {
    }

    public struct SelectTotalUnitCommand : IComponentData
    {
    }

    public struct UIBridgeCommandSelectBuildingShopCategory : IComponentData
    {
    }
}
