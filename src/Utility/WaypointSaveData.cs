using System;

namespace Utility
{
    /// <summary>
    /// One saved caravan waypoint and the waypoint group it belongs to.
    /// </summary>
    [Serializable]
    public struct WaypointSaveData
    {
        public int groupId;
        public WaypointData data;
    }
}
