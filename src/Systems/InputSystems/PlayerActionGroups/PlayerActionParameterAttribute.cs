/*
 * Marks a field with the type expected for its player action parameter.
 */
using System;

namespace Systems.InputSystems.PlayerActionGroups
{
    [AttributeUsage(AttributeTargets.Field)]
    public class PlayerActionParameterAttribute : Attribute
    {
        public Type ParameterType { get; }

        public PlayerActionParameterAttribute(Type parameterType)
        {
            ParameterType = parameterType;
        }
    }
}
