/*
 * Serializable shop for one object id holding a List of items; because a List is a reference,
 * copies of the struct share it.
 */
using System;
using System.Collections.Generic;
using Attributes;
using Components.Structs;

namespace ScriptableObjectDefinitions {
    [Serializable]
    public struct UnitsShop
    {
        [UniqueIdentifierReference]
        public int objectId;
        public List<UnitsShopItemData> unitShopItems;
    }
}
