/*
 * Exposes a per-entity float to shaders as the _HideInFog material property.
 */
using System;
using Unity.Entities;
using Unity.Rendering;

namespace Components.RawComponents
{
    [Serializable]
    [MaterialProperty("_HideInFog", MaterialPropertyFormat.Float)]
    public struct HideUnitInFog : IComponentData
    {
        public float Value;
    }
}
