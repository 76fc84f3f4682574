/*
 * Empty structs only; the tag type alone selects which camera action is meant.
 */
using Unity.Entities;

namespace Components.Commands.CameraCommands
{
    // Camera command tags raised from SystemCommandType.

    public struct CameraFollowCommand : IComponentData
    {
    }

    /// <summary>
    /// The slot tags hold no slot index; any index must sit in another component.
    /// </summary>
    public struct CameraLoadSlotCommand : IComponentData
    {
    }

    public struct CameraNorthRotationCommand : IComponentData
    {
    }

    public struct CameraSaveSlotCommand : IComponentData
    {
    }

    public struct CameraSquadFocusCommand : IComponentData
    {
    }

    public struct CameraTownHallFocusCommand : IComponentData
    {
    }
}
