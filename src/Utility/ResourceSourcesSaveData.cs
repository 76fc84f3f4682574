/*
 * Saves one resource source with the same fields as ResourceSourcePairsSaveData: ids, position,
 * rotation, max and current amount.
 */
using System;
using Unity.Mathematics;

namespace Utility
{
    [Serializable]
    public struct ResourceSourcesSaveData
    {
        public int objectId;
        public int referenceId;
        public float2 position;
        public float4 rotation;
        public int maxTotalAmount;
        public int currentAmount;
    }
}
