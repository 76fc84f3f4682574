/*
 * Exposes the waypoints hash map of GenericWaypointsSingleton to Unity.Properties as one
 * read-write property. It also declares an empty bag for that hash map type, so visitors reach the
 * map but list no entries inside it.
 */
using System;
using Unity.Properties;

namespace Unity.Properties.Generated
{
    class Systems_GenericWaypointsSingleton_PropertyBag : ContainerPropertyBag<global::Systems.GenericWaypointsSingleton>
    {
        public Systems_GenericWaypointsSingleton_PropertyBag()
        {
            AddProperty(new waypoints_Property());
        }

        class waypoints_Property : Property<global::Systems.GenericWaypointsSingleton, global::Unity.Collections.NativeParallelHashMap<System.Int32, global::Unity.Collections.LowLevel.Unsafe.UnsafeList<global::Utility.WaypointData>>>
        {
            public override string Name => "waypoints";
            public override bool IsReadOnly => false;


            /// <summary>
            /// NativeParallelHashMap is a struct that refers to native memory, so the copy that
            /// GetValue returns still reads and writes the same entries as the singleton's field.
            /// SetValue changes which native map the field refers to.
            /// </summary>
            public override global::Unity.Collections.NativeParallelHashMap<System.Int32, global::Unity.Collections.LowLevel.Unsafe.UnsafeList<global::Utility.WaypointData>> GetValue(ref global::Systems.GenericWaypointsSingleton container) => container.waypoints;
            public override void SetValue(ref global::Systems.GenericWaypointsSingleton container, global::Unity.Collections.NativeParallelHashMap<System.Int32, global::Unity.Collections.LowLevel.Unsafe.UnsafeList<global::Utility.WaypointData>> value) => container.waypoints = value;
        }
    }

    class Unity_Collections_NativeParallelHashMap_2_System_Int32_Unity_Collections_LowLevel_Unsafe_UnsafeList_1_Utility_WaypointData___PropertyBag : ContainerPropertyBag<global::Unity.Collections.NativeParallelHashMap<System.Int32, global::Unity.Collections.LowLevel.Unsafe.UnsafeList<global::Utility.WaypointData>>>
    {
    }
}
