using System;
using Unity.Mathematics;

namespace Utility
{
    /// <summary>
    /// Saved wall merge piece between a building and a wall, with the optional second piece.
    /// additionalOrientation is -1 when there is no second piece; orientations are
    /// OrientationType byte values.
    /// </summary>
    [Serializable]
    public struct WallMergeSaveData
    {
        public int buildingReferenceId;
        public int wallReferenceId;
        public float2 position;
        public float4 rotation;
        public int orientation;
        public float2 additionalPosition;
        public float4 additionalRotation;
        public int additionalOrientation;
    }
}
