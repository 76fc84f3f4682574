/*
 * Serializable group holding an array of ids that are grouped under the same icon.
 */
using System;
using Attributes;

namespace ScriptableObjectDefinitions {
    [Serializable]
    public struct SameIconGroup {
        [UniqueIdentifierReference]
        public int[] ids;
    }
}
