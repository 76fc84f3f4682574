/*
 * Exposes the two Int32-keyed dictionaries of ObjectsUIDataMapSingleton to Unity.Properties, one
 * of ObjectUiData and one of MapIndicatorData. Before adding each dictionary property, the
 * constructor registers a property bag for that dictionary type. Visitors can then step from the
 * singleton into its key-value entries and on into the bags declared for ObjectUiData and
 * MapIndicatorData.
 */
using System;
using System.Collections.Generic;
using Unity.Properties;

namespace Unity.Properties.Generated
{
    class Components_SingletonComponents_ObjectsUIDataMapSingleton_PropertyBag : ContainerPropertyBag<global::Components.SingletonComponents.ObjectsUIDataMapSingleton>
    {
        public Components_SingletonComponents_ObjectsUIDataMapSingleton_PropertyBag()
        {
            // Registering the Dictionary<int, ObjectUiData> bag gives visitors a bag for that
            // exact dictionary type, so they can enumerate its entries by key.
            PropertyBag.RegisterDictionary<global::Components.SingletonComponents.ObjectsUIDataMapSingleton, System.Collections.Generic.Dictionary<System.Int32, global::Components.SingletonComponents.ObjectUiData>, System.Int32, global::Components.SingletonComponents.ObjectUiData>();
            AddProperty(new ObjectsUIDataMap_Property());
            PropertyBag.RegisterDictionary<global::Components.SingletonComponents.ObjectsUIDataMapSingleton, System.Collections.Generic.Dictionary<System.Int32, global::Components.SingletonComponents.MapIndicatorData>, System.Int32, global::Components.SingletonComponents.MapIndicatorData>();
            AddProperty(new MapIndicators_Property());
        }

        class ObjectsUIDataMap_Property : Property<global::Components.SingletonComponents.ObjectsUIDataMapSingleton, System.Collections.Generic.Dictionary<System.Int32, global::Components.SingletonComponents.ObjectUiData>>
        {
            public override string Name => "ObjectsUIDataMap";
            public override bool IsReadOnly => false;


            /// <summary>
            /// GetValue returns the container's own dictionary reference, so adding or removing
            /// entries through the result changes the singleton's map. For example, after Add(7,
            /// data) on the returned dictionary, the next GetValue also shows key 7.
            /// </summary>
            public override System.Collections.Generic.Dictionary<System.Int32, global::Components.SingletonComponents.ObjectUiData> GetValue(ref global::Components.SingletonComponents.ObjectsUIDataMapSingleton container) => container.ObjectsUIDataMap;
            /// <summary>
            /// SetValue replaces the whole dictionary reference rather than merging entries, and
            /// stores null if it is given null.
            /// </summary>
            public override void SetValue(ref global::Components.SingletonComponents.ObjectsUIDataMapSingleton container, System.Collections.Generic.Dictionary<System.Int32, global::Components.SingletonComponents.ObjectUiData> value) => container.ObjectsUIDataMap = value;
        }

        class MapIndicators_Property : Property<global::Components.SingletonComponents.ObjectsUIDataMapSingleton, System.Collections.Generic.Dictionary<System.Int32, global::Components.SingletonComponents.MapIndicatorData>>
        {
            public override string Name => "MapIndicators";
            public override bool IsReadOnly => false;


            public override System.Collections.Generic.Dictionary<System.Int32, global::Components.SingletonComponents.MapIndicatorData> GetValue(ref global::Components.SingletonComponents.ObjectsUIDataMapSingleton container) => container.MapIndicators;
            public override void SetValue(ref global::Components.SingletonComponents.ObjectsUIDataMapSingleton container, System.Collections.Generic.Dictionary<System.Int32, global::Components.SingletonComponents.MapIndicatorData> value) => container.MapIndicators = value;
        }
    }
}
