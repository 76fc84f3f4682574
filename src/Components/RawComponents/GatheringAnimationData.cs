/*
 * Exposes a per-entity float4 to shaders as the _Gathering_Animation_Data material property
 * through Entities Graphics.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;

namespace Components.RawComponents
{
    [Serializable]
    [MaterialProperty("_Gathering_Animation_Data", MaterialPropertyFormat.Float4)]
    public struct GatheringAnimationData : IComponentData
    {
        public float4 Value;
    }
}
