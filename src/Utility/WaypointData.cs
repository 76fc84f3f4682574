/*
 * Position plus the patrol radius copied from a GenericWaypoint; the position is supplied
 * separately, not read from the waypoint.
 */
using System;
using Components;
using Unity.Mathematics;

namespace Utility
{
    [Serializable]
    public struct WaypointData
    {
        public float2 position;
        public float patrolRadius;

        public WaypointData(GenericWaypoint waypoint, float2 position)
        {
            this.position = position;
            this.patrolRadius = waypoint.patrolRadius;
        }
    }
}
