/*
 * Buffer element storing one saved camera state, zoom, slope, rotation and target position, with
 * four elements kept inline per entity.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.RawComponents
{
    [Serializable]
    [InternalBufferCapacity(4)]
    public struct CameraSlot : IBufferElementData
    {
        /// <summary>
        /// A zero-initialized slot reads as not initialized, since the default bool value is false.
        /// </summary>
        public bool isInitialized;
        public float zoom;
        public float slope;
        public float rotation;
        public float3 targetCameraPosition;
    }
}
