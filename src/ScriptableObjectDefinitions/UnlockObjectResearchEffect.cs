/*
 * Serializable research effect naming the object id to unlock.
 */
using System;
using Attributes;

namespace ScriptableObjectDefinitions {
    [Serializable]
    public struct UnlockObjectResearchEffect {
        [UniqueIdentifierReference]
        public int objectId;
    }
}
