/*
 * Exposes DefaultSettingsSingleton to Unity.Properties through one read-write property that holds
 * its CommonConfigurationDefinition.
 */
using Unity.Properties;

namespace Unity.Properties.Generated
{
    class Components_SingletonComponents_DefaultSettingsSingleton_PropertyBag : ContainerPropertyBag<global::Components.SingletonComponents.DefaultSettingsSingleton>
    {
        public Components_SingletonComponents_DefaultSettingsSingleton_PropertyBag()
        {
            // With a single AddProperty call the bag has exactly one entry, so a visitor makes one
            // stop per DefaultSettingsSingleton.
            AddProperty(new сommonConfiguration_Property());
        }

        class сommonConfiguration_Property : Property<global::Components.SingletonComponents.DefaultSettingsSingleton, global::ScriptableObjectDefinitions.CommonConfigurationDefinition>
        {
            /// <summary>
            /// Property paths must use this exact string, character for character, to find the
            /// property, because lookup compares the name string rather than the field.
            /// </summary>
            public override string Name => "сommonConfiguration";
            public override bool IsReadOnly => false;


            public override global::ScriptableObjectDefinitions.CommonConfigurationDefinition GetValue(ref global::Components.SingletonComponents.DefaultSettingsSingleton container) => container.сommonConfiguration;
            public override void SetValue(ref global::Components.SingletonComponents.DefaultSettingsSingleton container, global::ScriptableObjectDefinitions.CommonConfigurationDefinition value) => container.сommonConfiguration = value;
        }
    }
}
