/*
 * Serializable chain of unit shops for one trainer type; copies of the struct share the List.
 */
using System;
using System.Collections.Generic;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace ScriptableObjectDefinitions {
    [Serializable]
    public struct UnitsShopChain {
        public EnumsStorage.UnitTrainerType type;
        public List<UnitsShop> unitShops;
    }
}
