/*
 * Two attributes that can only be placed on fields. One links a field to a PlayerActionType. The
 * other tags a field with a CommandParameterType and a command tag Type. Both only store their
 * constructor arguments for code that reads them by reflection.
 */
using System;
using Systems.InputSystems.PlayerActionGroups;
using Utility.EnumsStorage;
using Type = System.Type;

namespace Systems.GameStateSystems.InputHandle
{
    [AttributeUsage(AttributeTargets.Field)]
    public class CommandActionLinkAttribute : Attribute
    {
        public readonly PlayerActionType LinkAction;

        public CommandActionLinkAttribute(PlayerActionType linkAction)
        {
            LinkAction = linkAction;
        }
    }
    
    [AttributeUsage(AttributeTargets.Field)]
    public class CommandParameterAttribute : Attribute
    {
        public CommandParameterType ParameterType { get; }
        public Type CommandTagType { get; }

        public CommandParameterAttribute(CommandParameterType parameterType, Type commandTagType)
        {
            ParameterType = parameterType;
            CommandTagType = commandTagType;
        }
    }
}
