/*
 * Resource stack footprint: an integer 2D size, a float3 offset and an orientation.
 */
using System;
using Utility;
using Utility.EnumsStorage;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Components
{
    [Serializable]
    public struct ResourceStack : IComponentData
    {
        public int2 size;
        public float3 offset;
        public OrientationType orientation;
    }
}
