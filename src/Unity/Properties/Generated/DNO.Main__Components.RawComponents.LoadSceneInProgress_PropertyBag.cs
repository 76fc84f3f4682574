/*
 * Describes LoadSceneInProgress to Unity.Properties as a container with one writable member,
 * sceneLoadingOperation, and gives AsyncOperation a bag of its own that registers no properties.
 * Visitors can reach the operation reference held by the component and swap it, but go no deeper
 * into the AsyncOperation itself.
 */
namespace Unity.Properties.Generated
{
    using Unity.Properties;

    /// <summary>
    /// An empty bag still makes AsyncOperation a known container type, one with zero properties to
    /// visit.
    /// </summary>
    class UnityEngine_AsyncOperation_PropertyBag : ContainerPropertyBag<UnityEngine.AsyncOperation>
    {
        public UnityEngine_AsyncOperation_PropertyBag()
        {
        }
    }
}

namespace Unity.Properties.Generated
{
    using Unity.Properties;

    class Components_RawComponents_LoadSceneInProgress_PropertyBag : ContainerPropertyBag<global::Components.RawComponents.LoadSceneInProgress>
    {
        public Components_RawComponents_LoadSceneInProgress_PropertyBag()
        {
            AddProperty(new sceneLoadingOperation_Property());
        }

        class sceneLoadingOperation_Property : Property<global::Components.RawComponents.LoadSceneInProgress, UnityEngine.AsyncOperation>
        {
            public override string Name { get { return "sceneLoadingOperation"; } }
            /// <summary>
            /// Returning false lets visitors call SetValue, so the operation stored on the
            /// component can be replaced through the property.
            /// </summary>
            public override bool IsReadOnly { get { return false; } }
            public override UnityEngine.AsyncOperation GetValue(ref global::Components.RawComponents.LoadSceneInProgress container) { return container.sceneLoadingOperation; }
            public override void SetValue(ref global::Components.RawComponents.LoadSceneInProgress container, UnityEngine.AsyncOperation value) { container.sceneLoadingOperation = value; }
        }
    }
}
