/*
 * Registers TwitchPollTypesList with Unity.Properties as a container holding two writable
 * NativeList<TwitchPollType> members, processedPolls and leftPolls, and gives that list type an
 * empty bag. A visitor reaches both lists by name in the order the constructor adds them. It can
 * replace either list whole, but sees no elements, because the list bag defines no properties.
 */
namespace Unity.Properties.Generated
{
    using Unity.Properties;

    /// <summary>
    /// With zero properties, each NativeList is handled as a single value and is not iterated
    /// element by element.
    /// </summary>
    class Unity_Collections_NativeList_1_ScriptableObjectDefinitions_TwitchPollType__PropertyBag : ContainerPropertyBag<Unity.Collections.NativeList<ScriptableObjectDefinitions.TwitchPollType>>
    {
        public Unity_Collections_NativeList_1_ScriptableObjectDefinitions_TwitchPollType__PropertyBag()
        {
        }
    }
}

namespace Unity.Properties.Generated
{
    using Unity.Properties;

    class Components_SingletonComponents_TwitchPollTypesList_PropertyBag : ContainerPropertyBag<global::Components.SingletonComponents.TwitchPollTypesList>
    {
        public Components_SingletonComponents_TwitchPollTypesList_PropertyBag()
        {
            // The order of these two calls sets the order in which visitors are handed the lists:
            // processedPolls first, then leftPolls.
            AddProperty(new processedPolls_Property());
            AddProperty(new leftPolls_Property());
        }

        /// <summary>
        /// Both properties share the same container and value types. Only Name and the field they
        /// touch tell them apart, so a wrong Name would break lookup by name without any compile
        /// error.
        /// </summary>
        class processedPolls_Property : Property<global::Components.SingletonComponents.TwitchPollTypesList, Unity.Collections.NativeList<ScriptableObjectDefinitions.TwitchPollType>>
        {
            public override string Name { get { return "processedPolls"; } }
            public override bool IsReadOnly { get { return false; } }
            public override Unity.Collections.NativeList<ScriptableObjectDefinitions.TwitchPollType> GetValue(ref global::Components.SingletonComponents.TwitchPollTypesList container) { return container.processedPolls; }
            public override void SetValue(ref global::Components.SingletonComponents.TwitchPollTypesList container, Unity.Collections.NativeList<ScriptableObjectDefinitions.TwitchPollType> value) { container.processedPolls = value; }
        }

        class leftPolls_Property : Property<global::Components.SingletonComponents.TwitchPollTypesList, Unity.Collections.NativeList<ScriptableObjectDefinitions.TwitchPollType>>
        {
            public override string Name { get { return "leftPolls"; } }
            public override bool IsReadOnly { get { return false; } }
            public override Unity.Collections.NativeList<ScriptableObjectDefinitions.TwitchPollType> GetValue(ref global::Components.SingletonComponents.TwitchPollTypesList container) { return container.leftPolls; }
            public override void SetValue(ref global::Components.SingletonComponents.TwitchPollTypesList container, Unity.Collections.NativeList<ScriptableObjectDefinitions.TwitchPollType> value) { container.leftPolls = value; }
        }
    }
}
