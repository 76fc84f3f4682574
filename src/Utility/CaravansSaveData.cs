/*
 * Saves one caravan: reference id, position, float4 rotation, object id, current waypoint index,
 * health and waypoint switch cooldown.
 */
using System;
using Unity.Mathematics;

namespace Utility
{
    [Serializable]
    public struct CaravansSaveData
    {
        public int referenceId;
        public float3 position;
        public float4 rotation;
        public int objectId;
        public int currentWaypointIndex;
        public float currentHealth;
        public float currentWaypointSwitchCooldown;
    }
}
