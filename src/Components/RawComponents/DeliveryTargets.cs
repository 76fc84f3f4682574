/*
 * Stores four float3 points for a delivery; fromEntity and toEntity hold positions too, not Entity
 * references.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.RawComponents
{
    [Serializable]
    public struct DeliveryTargets : IComponentData
    {
        public float3 fromPosition;
        public float3 toPosition;
        
        public float3 fromEntity;
        public float3 toEntity;
    }
}
