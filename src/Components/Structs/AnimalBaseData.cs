/*
 * Serializable animal settings: idle and flight height ranges as float2 pairs, plus flight speed
 * and turn speed.
 */
using System;
using Unity.Mathematics;

namespace Components.Structs {
    [Serializable]
    public struct AnimalBaseData {
        public float2 idleRange;
        public float flySpeed;
        public float2 flyHeight;
        public float flyRotationSpeed;
    }
}
