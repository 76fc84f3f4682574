/*
 * Serializable effect wrapping one CitizensLifecycleModify value.
 */
using System;
using Components.Structs;

namespace ScriptableObjectDefinitions {
    [Serializable]
    public struct CitizensLifecycleEffect {
        public CitizensLifecycleModify value;
    }
}
