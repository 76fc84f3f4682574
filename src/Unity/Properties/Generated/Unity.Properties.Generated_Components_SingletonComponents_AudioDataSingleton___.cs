/*
 * Declares AudioDataSingleton a property container with no properties.
 */
using Unity.Properties;

namespace Unity.Properties.Generated
{
    class Components_SingletonComponents_AudioDataSingleton_PropertyBag : ContainerPropertyBag<global::Components.SingletonComponents.AudioDataSingleton>
    {
    }
}
