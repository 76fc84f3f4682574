/*
 * Keeps these tags in one namespace, so a handler query names the exact struct; similar names,
 * such as the UIBridgeCommand toggles, are still unrelated types.
 */
using Unity.Entities;

namespace Components.Commands
{
    // Command tags. Each marks a command entity that UIInputHandler creates from a SystemCommandType
    // member (or a system creates directly); the parameter travels in CommandParameterData and the
    // other command data components.

    public struct TimeControlCommand : IComponentData
    {
    }

    public struct CancelFlagCommand : IComponentData
    {
    }

    public struct ShowBarCommand : IComponentData
    {
    }

    public struct TutorialGoToNextTrigger : IComponentData
    {
    }

    /// <summary>
    /// UnitTrainerFlagSetCommand sits below, while UnitTrainerFlagMoveCommand lives in
    /// Components.Commands.UnitCommands, so code handling all three needs both namespaces.
    /// </summary>
    public struct UnitTrainerFlagActionCommand : IComponentData
    {
    }

    /// <summary>
    /// Separate from BuildingAutoRepairCommand and from the RawComponents AutoRepair and
    /// TriggerGlobalAutoRepair tags; a handler for one never matches entities that carry only
    /// another.
    /// </summary>
    public struct AutoRepairGlobalCommand : IComponentData
    {
    }

    public struct BuildingAutoRepairCommand : IComponentData
    {
    }

    public struct BuildingCancelUpgradeCommand : IComponentData
    {
    }

    public struct BuildingConstructionPauseCommand : IComponentData
    {
    }

    public struct BuildingDestroyCommand : IComponentData
    {
    }

    public struct BuildingQueueUpCommand : IComponentData
    {
    }

    public struct BuildingRepairCommand : IComponentData
    {
    }

    public struct BuildingUpgradeCommand : IComponentData
    {
    }

    /// <summary>
    /// CancelSandboxSpawnCommand and SandboxSpawnCommand are distinct types; a spawn handler does
    /// not see cancel entities unless it queries for them too.
    /// </summary>
    public struct CancelSandboxSpawnCommand : IComponentData
    {
    }

    public struct FastSaveLoadCommand : IComponentData
    {
    }

    /// <summary>
    /// GateAllOpenCloseCommand and GateToggleCommand are distinct types with no fields; which gate
    /// a toggle applies to is not stored in the tag.
    /// </summary>
    public struct GateAllOpenCloseCommand : IComponentData
    {
    }

    public struct GateToggleCommand : IComponentData
    {
    }

    public struct MarketDealCommand : IComponentData
    {
    }

    public struct MinimapClickCommand : IComponentData
    {
    }

    public struct MissionPanelInfoToggleCommand : IComponentData
    {
    }

    public struct ResourceRestrictionCommand : IComponentData
    {
    }

    public struct SandboxSpawnBrushSwitchStateCommand : IComponentData
    {
    }

    public struct SandboxSpawnCommand : IComponentData
    {
    }

    public struct ToggleMarketDealRepeatStateCommand : IComponentData
    {
    }

    public struct TogglePlayerResurrectAutoConvertCommand : IComponentData
    {
    }

    public struct TowerActionSwitchCommand : IComponentData
    {
    }

    /// <summary>
    /// The UIBridgeCommand tags here are plain empty structs; others with the same prefix sit in
    /// the construction and selection namespaces and in RawComponents.
    /// </summary>
    public struct UIBridgeCommandDisbandButtonHold : IComponentData
    {
    }

    public struct UIBridgeCommandForceRebuildSelectionState : IComponentData
    {
    }

    public struct UIBridgeCommandSandboxCloseSubMenu : IComponentData
    {
    }

    public struct UIBridgeCommandShowGridButtonPress : IComponentData
    {
    }

    public struct UIBridgeCommandSkipCutScene : IComponentData
    {
    }

    public struct UIBridgeCommandSkipWinLose : IComponentData
    {
    }

    public struct UIBridgeCommandToggleFormationOrderPanel : IComponentData
    {
    }

    public struct UIBridgeCommandToggleMainMenu : IComponentData
    {
    }

    public struct UIBridgeCommandToggleMarketPanel : IComponentData
    {
    }

    public struct UIBridgeCommandToggleMissionPanel : IComponentData
    {
    }

    public struct UIBridgeCommandToggleResearchPanel : IComponentData
    {
    }

    public struct UIBridgeCommandToggleSandboxWavePanel : IComponentData
    {
    }

    public struct UIBridgeCommandToggleStatisticPanel : IComponentData
    {
    }

    public struct UIBridgeCommandToggleUI : IComponentData
    {
    }

    public struct UnitTrainerFlagSetCommand : IComponentData
    {
    }

    public struct WorkLinkFlagActionCommand : IComponentData
    {
    }

    public struct WorkLinkSetCommand : IComponentData
    {
    }

    /// <summary>
    /// Neither this tag nor WorkersRadiusChangeCommand stores the new limit or radius; the value
    /// has to come from the command parameter component.
    /// </summary>
    public struct WorkersDistributionLimitChangeCommand : IComponentData
    {
    }

    public struct WorkersRadiusChangeCommand : IComponentData
    {
    }

    /// <summary>
    /// Distinct from ApplyFormationPresetCommand in the UnitCommands namespace, despite the similar
    /// name.
    /// </summary>
    public struct ApplyFormationOrderCommand : IComponentData
    {
    }

    /// <summary>
    /// Its name does not end in Command, but like the rest it is empty, so any data for the entity
    /// lives in other components.
    /// </summary>
    public struct CommandDataTag : IComponentData
    {
    }
}
