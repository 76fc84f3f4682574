/*
 * Serializable research effect applying a TowerUnitModify value to one object id.
 */
using System;
using Attributes;
using Components.Structs;

namespace ScriptableObjectDefinitions {
    [Serializable]
    public struct TowerUnitEffect {
        [UniqueIdentifierReference]
        public int objectId;
        public TowerUnitModify value;
    }
}
