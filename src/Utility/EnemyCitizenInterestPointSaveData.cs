/*
 * Saves one enemy interest point: ids, 2D position, float4 rotation and the spawn group it belongs
 * to.
 */
using System;
using Unity.Mathematics;

namespace Utility
{
    [Serializable]
    public struct EnemyCitizenInterestPointSaveData
    {
        public int referenceId;
        public int objectId;
        public float2 position;
        public float4 rotation;
        public int spawnGroup;
    }

}
