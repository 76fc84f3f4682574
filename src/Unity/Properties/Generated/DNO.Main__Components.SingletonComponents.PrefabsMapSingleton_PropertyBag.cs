/*
 * Makes the prefabsMap field of PrefabsMapSingleton reachable through Unity.Properties by the name
 * "prefabsMap", typed as a NativeParallelHashMap from int keys to entities. The map type gets a
 * bag with no properties. A visitor therefore gets or sets the field as one value and never walks
 * the map's entries.
 */
namespace Unity.Properties.Generated
{
    using System;
    using Unity.Properties;

    /// <summary>
    /// No AddProperty calls, so the map's keys and values are not exposed as child properties.
    /// </summary>
    class Unity_Collections_NativeParallelHashMap_2_System_Int32_Unity_Entities_Entity__PropertyBag : ContainerPropertyBag<Unity.Collections.NativeParallelHashMap<System.Int32, Unity.Entities.Entity>>
    {
        public Unity_Collections_NativeParallelHashMap_2_System_Int32_Unity_Entities_Entity__PropertyBag()
        {
        }
    }
}

namespace Unity.Properties.Generated
{
    using System;
    using Unity.Properties;

    class Components_SingletonComponents_PrefabsMapSingleton_PropertyBag : ContainerPropertyBag<global::Components.SingletonComponents.PrefabsMapSingleton>
    {
        public Components_SingletonComponents_PrefabsMapSingleton_PropertyBag()
        {
            AddProperty(new prefabsMap_Property());
        }

        class prefabsMap_Property : Property<global::Components.SingletonComponents.PrefabsMapSingleton, Unity.Collections.NativeParallelHashMap<System.Int32, Unity.Entities.Entity>>
        {
            public override string Name { get { return "prefabsMap"; } }
            public override bool IsReadOnly { get { return false; } }
            /// <summary>
            /// The singleton comes in by ref so that, if it is a struct, SetValue writes to the
            /// caller's instance rather than to a copy.
            /// </summary>
            public override Unity.Collections.NativeParallelHashMap<System.Int32, Unity.Entities.Entity> GetValue(ref global::Components.SingletonComponents.PrefabsMapSingleton container) { return container.prefabsMap; }
            public override void SetValue(ref global::Components.SingletonComponents.PrefabsMapSingleton container, Unity.Collections.NativeParallelHashMap<System.Int32, Unity.Entities.Entity> value) { container.prefabsMap = value; }
        }
    }
}
