/*
 * Managed singleton holding a reference to the common configuration definition.
 */
using System;
using ScriptableObjectDefinitions;
using Unity.Entities;

namespace Components.SingletonComponents
{
    [Serializable]
    public class DefaultSettingsSingleton : IComponentData
    {
        public CommonConfigurationDefinition сommonConfiguration;
    }
}
