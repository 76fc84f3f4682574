/*
 * Serializable effect pairing an object id with a float fog value.
 */
using System;
using Attributes;

namespace ScriptableObjectDefinitions {
    [Serializable]
    public struct AffectFogEffect {
        [UniqueIdentifierReference] public int objectId;
        public float value;
    }
}
