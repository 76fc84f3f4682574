/*
 * Buffer element tracking one cocoon target with its last position and timing; five entries fit in
 * the chunk.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.Skills
{
    [Serializable]
    [InternalBufferCapacity(5)]
    public struct CocoonSkillTargets : IBufferElementData
    {
        public Entity target;
        public float3 lastTargetPosition;
        public float inTime;
        public float outTime;
        public float tickCooldown;

        /// <summary>
        /// An entry counts as invalid once outTime is zero or above.
        /// </summary>
        public bool Invalid => outTime >= 0;
    }
}
