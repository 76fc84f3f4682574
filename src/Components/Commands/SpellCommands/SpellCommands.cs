/*
 * Field-less tags; which spell, target or position a command refers to is not held in the tag
 * itself.
 */
using Unity.Entities;

namespace Components.Commands.SpellCommands
{
    // Spell command tags raised from SystemCommandType.

    public struct SpellCancelCommand : IComponentData
    {
    }

    public struct SpellCastCommand : IComponentData
    {
    }

    public struct SpellTargetMoveCommand : IComponentData
    {
    }

    public struct SpellTypeChangeCommand : IComponentData
    {
    }
}
