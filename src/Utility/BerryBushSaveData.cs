/*
 * Saves one berry bush: reference id, 3D position, float4 rotation, object id, food left and
 * emptying time.
 */
using System;
using Unity.Mathematics;

namespace Utility
{
    [Serializable]
    public struct BerryBushSaveData
    {
        public int referenceId;
        public float3 position;
        public float4 rotation;
        public int objectId;
        public int currentFoodAmount;
        public float emptyingTime;
    }
}
