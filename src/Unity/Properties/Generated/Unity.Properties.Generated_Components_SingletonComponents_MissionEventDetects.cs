/*
 * Declares MissionEventDetectionSingleton a property container with no properties, so a visitor
 * finds nothing inside it.
 */
using Unity.Properties;

namespace Unity.Properties.Generated
{
    class Components_SingletonComponents_MissionEventDetectionSingleton_PropertyBag : ContainerPropertyBag<global::Components.SingletonComponents.MissionEventDetectionSingleton>
    {
    }
}
