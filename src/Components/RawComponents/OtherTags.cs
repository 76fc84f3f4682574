/*
 * Empty markers; the Command-named ones here are kept apart from the Components.Commands tags.
 */
using Unity.Entities;

namespace Components.RawComponents
{
    // Other tags and one-shot commands.

    public struct AutoSaveInterruptCommand : IComponentData
    {
    }

    public struct MaxPopulationCheatCommand : IComponentData
    {
    }

    public struct ForceCacheUpdate : IComponentData
    {
    }

    public struct TutorialCheckSettedUp : IComponentData
    {
    }

    public struct WorkersDistributionPriority : IComponentData
    {
    }

    public struct AirshipWaitForStorage : IComponentData
    {
    }

    public struct CommandViewUpdateTag : IComponentData
    {
    }

    public struct UIBridgeCommandSaveStarted : IComponentData
    {
    }

    /// <summary>
    /// TriggerAutoRepair and TriggerGlobalAutoRepair differ from the AutoRepair building tag and
    /// from the auto-repair command tags; each is matched separately.
    /// </summary>
    public struct TriggerAutoRepair : IComponentData
    {
    }

    public struct TriggerGlobalAutoRepair : IComponentData
    {
    }
}
