/*
 * Serializable effect holding one float disease speed value.
 */
using System;

namespace ScriptableObjectDefinitions {
    [Serializable]
    public struct DiseaseSpeedEffect {
        public float value;
    }
}
