/*
 * Holds field-less tags, so which command an entity represents is told only by which tag type it
 * carries.
 */
using Unity.Entities;

namespace Components.Commands.BuildingCommands
{
    // Building command tags raised from SystemCommandType.

    public struct SelfProducerPauseCommand : IComponentData
    {
    }

    public struct ToggleBurialAutoConvertCommand : IComponentData
    {
    }

    public struct TowerSwitchPlaceCommand : IComponentData
    {
    }
}
