/*
 * Saves one resource source pair: ids, 2D position, float4 rotation, maximum total amount and
 * current amount.
 */
using System;
using Unity.Mathematics;

namespace Utility
{
    [Serializable]
    public struct ResourceSourcePairsSaveData
    {
        public int objectId;
        public int referenceId;
        public float2 position;
        public float4 rotation;
        public int maxTotalAmount;
        public int currentAmount;
    }
}
