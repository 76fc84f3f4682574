/*
 * Saves one decoration on the grid: ids, 2D position and a byte orientation, like
 * BuildingSaveData.
 */
using System;
using Unity.Mathematics;

namespace Utility
{
    [Serializable]
    public struct DecorationsSaveData
    {
        public int objectId;
        public int referenceId;
        public float2 position;
        public byte orientation;
    }
}
