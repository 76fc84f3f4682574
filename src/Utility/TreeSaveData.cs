/*
 * Saves one tree: reference id, position, float4 rotation and object id.
 */
using System;
using Unity.Mathematics;

namespace Utility
{
    [Serializable]
    public struct TreeSaveData
    {
        public int referenceId;
        public float3 position;
        public float4 rotation;
        public int objectId;
    }
}
