/*
 * Saves one corpse: object and reference ids, position, float4 rotation and the time of death.
 */
using System;
using Unity.Mathematics;

namespace Utility
{
    [Serializable]
    public struct CorpseSaveData
    {
        public int objectId;
        public int referenceId;

        public float3 position;
        public float4 rotation;
        
        public float deadTime;
    }
}
