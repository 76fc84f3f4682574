/*
 * Exposes a per-entity float4 to shaders as the _ColorFiller material property through the
 * Entities Graphics MaterialProperty attribute.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;

namespace Components.RawComponents
{
    [Serializable]
    [MaterialProperty("_ColorFiller", MaterialPropertyFormat.Float4)]
    public struct ColorFiller : IComponentData
    {
        public float4 Value;
    }
}
