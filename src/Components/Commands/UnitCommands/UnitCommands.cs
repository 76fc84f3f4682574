/*
 * Every order is its own empty type, so a unit-order handler queries the exact tag, and similar
 * pairs such as move and move-attack never match each other.
 */
using Unity.Entities;

namespace Components.Commands.UnitCommands
{
    // Unit order command tags raised from SystemCommandType; positions and parameters travel in the
    // command data components.

    public struct UnitAutoCastCommand : IComponentData
    {
    }

    public struct UnitDisbandCommand : IComponentData
    {
    }

    public struct UnitMoveAttackCommand : IComponentData
    {
    }

    public struct UnitMoveCommand : IComponentData
    {
    }

    /// <summary>
    /// UnitOutTowerCommand and UnitToTowerCommand are opposite orders kept as separate tags;
    /// neither one names the tower.
    /// </summary>
    public struct UnitOutTowerCommand : IComponentData
    {
    }

    public struct UnitSwitchStateCommand : IComponentData
    {
    }

    public struct UnitToTowerCommand : IComponentData
    {
    }

    public struct UnitTrainCancelCommand : IComponentData
    {
    }

    public struct UnitTrainCommand : IComponentData
    {
    }

    /// <summary>
    /// Not the same type as ApplyFormationOrderCommand in Components.Commands, despite the similar
    /// name.
    /// </summary>
    public struct ApplyFormationPresetCommand : IComponentData
    {
    }

    public struct CancelUndeadConversionCommand : IComponentData
    {
    }

    public struct CurseGroundCommand : IComponentData
    {
    }

    /// <summary>
    /// SelectedUndeadToBaseCommand, SelectedUndeadToConvertCommand, ZombiesToConvertCommand and
    /// CancelUndeadConversionCommand are four separate tags; a handler for one sees none of the
    /// others.
    /// </summary>
    public struct SelectedUndeadToBaseCommand : IComponentData
    {
    }

    public struct SelectedUndeadToConvertCommand : IComponentData
    {
    }

    /// <summary>
    /// UnitAttackCommand and UnitAttackPointCommand are distinct types; neither stores the target
    /// entity or point.
    /// </summary>
    public struct UnitAttackCommand : IComponentData
    {
    }

    public struct UnitAttackPointCommand : IComponentData
    {
    }

    public struct UnitBerserkCommand : IComponentData
    {
    }

    public struct UnitBranderExplosionCommand : IComponentData
    {
    }

    public struct UnitCastHealCommand : IComponentData
    {
    }

    public struct UnitCastSwitchActionCommand : IComponentData
    {
    }

    public struct UnitExplosiveArrowsCommand : IComponentData
    {
    }

    public struct UnitHorseDoseCommand : IComponentData
    {
    }

    public struct UnitLastStandCommand : IComponentData
    {
    }

    public struct UnitMassHealCommand : IComponentData
    {
    }

    public struct UnitPatrolCommand : IComponentData
    {
    }

    public struct UnitPlayerResurrectionCommand : IComponentData
    {
    }

    public struct UnitPlayerSummonCommand : IComponentData
    {
    }

    public struct UnitRageCommand : IComponentData
    {
    }

    public struct UnitSpeedsCommand : IComponentData
    {
    }

    public struct UnitSwitchActionCommand : IComponentData
    {
    }

    public struct UnitToggleHoldCommand : IComponentData
    {
    }

    /// <summary>
    /// Neither this tag nor UpdateFormationFactorCommand holds the new density or factor value.
    /// </summary>
    public struct UpdateFormationDensityCommand : IComponentData
    {
    }

    public struct UpdateFormationFactorCommand : IComponentData
    {
    }

    public struct ZombiesToConvertCommand : IComponentData
    {
    }

    /// <summary>
    /// Declared here, while UnitTrainerFlagSetCommand and UnitTrainerFlagActionCommand live in
    /// Components.Commands.
    /// </summary>
    public struct UnitTrainerFlagMoveCommand : IComponentData
    {
    }
}
