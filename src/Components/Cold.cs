/*
 * Defines a cold status component whose three 4-byte fields are exposed to the shader as one
 * per-instance Float3 property.
 */
using System;
using Attributes;
using Unity.Entities;
using Unity.Rendering;

namespace Components
{
    [Serializable]
    [MaterialProperty("_ColdData", MaterialPropertyFormat.Float3)]
    public struct Cold : IComponentData
    {
        public int tick;
        public float startTime;
        public float deathTime;

        public Cold(float startTime)
        {
            tick = 0;
            this.startTime = startTime;
            deathTime = 0f;
        }
    }
}
