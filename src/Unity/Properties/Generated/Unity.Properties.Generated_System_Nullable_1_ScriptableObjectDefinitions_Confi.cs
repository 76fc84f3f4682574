/*
 * Declares empty property bags for the nullable SandboxOverride and EndlessOverride types, so
 * visitors that reach those CurrentSettingsSingleton values find no inner properties.
 */
using System;
using Unity.Properties;

namespace Unity.Properties.Generated
{
    class System_Nullable_1_ScriptableObjectDefinitions_ConfigOverrides_SandboxOverride__PropertyBag : ContainerPropertyBag<System.Nullable<global::ScriptableObjectDefinitions.ConfigOverrides.SandboxOverride>>
    {
    }

    class System_Nullable_1_ScriptableObjectDefinitions_ConfigOverrides_EndlessOverride__PropertyBag : ContainerPropertyBag<System.Nullable<global::ScriptableObjectDefinitions.ConfigOverrides.EndlessOverride>>
    {
    }
}
