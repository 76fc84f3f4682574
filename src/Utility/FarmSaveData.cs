/*
 * Saves one farm: ids, 2D position, float4 rotation and the parent building's reference id.
 */
using System;
using Unity.Mathematics;

namespace Utility
{
    [Serializable]
    public struct FarmSaveData
    {
        public int objectId;
        public int referenceId;
        public float2 position;
        public float4 rotation;
        public int parentReferenceId;
    }
}
