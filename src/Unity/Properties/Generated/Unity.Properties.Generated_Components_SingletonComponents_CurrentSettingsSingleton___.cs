/*
 * Lets Unity.Properties visitors and property paths reach six fields of CurrentSettingsSingleton
 * by name: two settings definitions, a new-game flag, a difficulty index and two nullable
 * overrides. The constructor creates one nested property object per field and adds it to the bag.
 * Each nested class maps its Name string to the field of the same name, with a getter and setter
 * that take the container by ref. Every property reports IsReadOnly false, so visitors may write
 * as well as read. The two nullable override values lead on to the empty Nullable bags declared
 * for those types.
 */
using System;
using Unity.Properties;

namespace Unity.Properties.Generated
{
    class Components_SingletonComponents_CurrentSettingsSingleton_PropertyBag : ContainerPropertyBag<global::Components.SingletonComponents.CurrentSettingsSingleton>
    {
        /// <summary>
        /// Visitors meet the properties in the order they are added here, so moving an AddProperty
        /// call changes the visiting order. A field with no AddProperty call cannot be reached
        /// through this bag.
        /// </summary>
        public Components_SingletonComponents_CurrentSettingsSingleton_PropertyBag()
        {
            AddProperty(new globalSettings_Property());
            AddProperty(new missionConfiguration_Property());
            AddProperty(new isNewGame_Property());
            AddProperty(new difficultyIndex_Property());
            AddProperty(new sandboxOverride_Property());
            AddProperty(new endlessOverride_Property());
        }

        class globalSettings_Property : Property<global::Components.SingletonComponents.CurrentSettingsSingleton, global::ScriptableObjectDefinitions.GameSettingsDefinition>
        {
            /// <summary>
            /// Property paths find this property by this exact string, not by the field it reads,
            /// so renaming the field alone leaves paths using the old name.
            /// </summary>
            public override string Name => "globalSettings";
            public override bool IsReadOnly => false;


            public override global::ScriptableObjectDefinitions.GameSettingsDefinition GetValue(ref global::Components.SingletonComponents.CurrentSettingsSingleton container) => container.globalSettings;
            /// <summary>
            /// Because the container is passed by ref, for a value-type container the assignment
            /// lands in the caller's instance rather than in a discarded copy.
            /// </summary>
            public override void SetValue(ref global::Components.SingletonComponents.CurrentSettingsSingleton container, global::ScriptableObjectDefinitions.GameSettingsDefinition value) => container.globalSettings = value;
        }

        class missionConfiguration_Property : Property<global::Components.SingletonComponents.CurrentSettingsSingleton, global::ScriptableObjectDefinitions.MissionConfiguration>
        {
            public override string Name => "missionConfiguration";
            public override bool IsReadOnly => false;


            public override global::ScriptableObjectDefinitions.MissionConfiguration GetValue(ref global::Components.SingletonComponents.CurrentSettingsSingleton container) => container.missionConfiguration;
            public override void SetValue(ref global::Components.SingletonComponents.CurrentSettingsSingleton container, global::ScriptableObjectDefinitions.MissionConfiguration value) => container.missionConfiguration = value;
        }

        class isNewGame_Property : Property<global::Components.SingletonComponents.CurrentSettingsSingleton, global::System.Boolean>
        {
            public override string Name => "isNewGame";
            public override bool IsReadOnly => false;


            public override global::System.Boolean GetValue(ref global::Components.SingletonComponents.CurrentSettingsSingleton container) => container.isNewGame;
            public override void SetValue(ref global::Components.SingletonComponents.CurrentSettingsSingleton container, global::System.Boolean value) => container.isNewGame = value;
        }

        class difficultyIndex_Property : Property<global::Components.SingletonComponents.CurrentSettingsSingleton, global::System.Int32>
        {
            public override string Name => "difficultyIndex";
            public override bool IsReadOnly => false;


            /// <summary>
            /// The setter stores any int unchanged; for example, SetValue(ref c, 2) leaves
            /// c.difficultyIndex at 2. Any range limits must come from the callers.
            /// </summary>
            public override global::System.Int32 GetValue(ref global::Components.SingletonComponents.CurrentSettingsSingleton container) => container.difficultyIndex;
            public override void SetValue(ref global::Components.SingletonComponents.CurrentSettingsSingleton container, global::System.Int32 value) => container.difficultyIndex = value;
        }

        /// <summary>
        /// The value type is Nullable, so GetValue can return an instance whose HasValue is false
        /// when no sandbox override is set, and SetValue accepts null to clear it.
        /// </summary>
        class sandboxOverride_Property : Property<global::Components.SingletonComponents.CurrentSettingsSingleton, System.Nullable<global::ScriptableObjectDefinitions.ConfigOverrides.SandboxOverride>>
        {
            public override string Name => "sandboxOverride";
            public override bool IsReadOnly => false;


            public override System.Nullable<global::ScriptableObjectDefinitions.ConfigOverrides.SandboxOverride> GetValue(ref global::Components.SingletonComponents.CurrentSettingsSingleton container) => container.sandboxOverride;
            public override void SetValue(ref global::Components.SingletonComponents.CurrentSettingsSingleton container, System.Nullable<global::ScriptableObjectDefinitions.ConfigOverrides.SandboxOverride> value) => container.sandboxOverride = value;
        }

        class endlessOverride_Property : Property<global::Components.SingletonComponents.CurrentSettingsSingleton, System.Nullable<global::ScriptableObjectDefinitions.ConfigOverrides.EndlessOverride>>
        {
            public override string Name => "endlessOverride";
            public override bool IsReadOnly => false;


            public override System.Nullable<global::ScriptableObjectDefinitions.ConfigOverrides.EndlessOverride> GetValue(ref global::Components.SingletonComponents.CurrentSettingsSingleton container) => container.endlessOverride;
            public override void SetValue(ref global::Components.SingletonComponents.CurrentSettingsSingleton container, System.Nullable<global::ScriptableObjectDefinitions.ConfigOverrides.EndlessOverride> value) => container.endlessOverride = value;
        }
    }
}
