/*
 * Stuck check state: the 2D position at the last check and a stuck time.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.RawComponents
{
    [Serializable]
    public struct StuckDelta : IComponentData
    {
        public float2 lastCheckPos;
        public float stuckTime;
    }
}
