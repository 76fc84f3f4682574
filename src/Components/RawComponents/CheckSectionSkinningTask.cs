/*
 * Task component describing a building to check for section skinning: a 2D position, an
 * orientation and an int2 size.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Utility.EnumsStorage;

namespace Components.RawComponents
{
    [Serializable]
    public struct CheckSectionSkinningTask : IComponentData
    {
        public float2 position;
        public OrientationType orientation;
        public int2 buildingSize;
    }
}
