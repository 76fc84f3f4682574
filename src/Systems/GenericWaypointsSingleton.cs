/*
 * Singleton component holding the map from waypoint group id to that group's ordered waypoint
 * list.
 */
using Utility;
using Unity.Entities;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Systems
{
    [System.Serializable]
    public class GenericWaypointsSingleton : IComponentData
    {
        public NativeParallelHashMap<int, UnsafeList<WaypointData>> waypoints; 
    }
}
