/*
 * Destruct shader trigger carrying noise strength and noise speed values.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct TriggerDestructShader : IComponentData
    {
        public float noiseStrength;
        public float noiseSpeed;
    }
}
