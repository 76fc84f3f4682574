/*
 * Pairs WayTrackPoints, a buffer of 2D points, with WayTrackData, whose integer currentIndex marks
 * the position along those points.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.RawComponents.FightComponents
{
    [Serializable]
    public struct WayTrackData : IComponentData
    {
        public int currentIndex;
    }
    
    [Serializable]
    public struct WayTrackPoints : IBufferElementData
    {
        public float2 point;
    }
}
