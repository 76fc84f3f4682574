/*
 * Packs spawn time, lifetime, fading time and radius into one float4 shader property in x, y, z, w
 * order, so the material reads all four per entity.
 */
using System;
using Unity.Entities;
using Unity.Rendering;
using Unity.Mathematics;

namespace Components.RawComponents
{
    [Serializable]
    [MaterialProperty("_GroundEffectProperties", MaterialPropertyFormat.Float4)]
    public struct GroundEffectProperties : IComponentData
    {
        public float4 Value;

        public GroundEffectProperties(float spawnTime, float effectLifetime, float fadingTime, float effectRadius)
        {
            Value = new float4(spawnTime, effectLifetime, fadingTime, effectRadius);
        }
    }
}
