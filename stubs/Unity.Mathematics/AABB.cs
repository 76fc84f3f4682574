// Stand-in for Unity.Mathematics.AABB: an axis-aligned box given by its centre and half-size.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public struct AABB
    {
        public float3 Center;
        public float3 Extents;
    }
}
