/*
 * Serializable research effect applying a HealthBaseData value to one object id.
 */
using System;
using Attributes;
using Components.Structs;

namespace ScriptableObjectDefinitions {
    [Serializable]
    public struct HealthResearchEffect {
        [UniqueIdentifierReference]
        public int objectId;
        public HealthBaseData value;
    }
}
