/*
 * Buffer element pointing to one shop item's data through a blob reference.
 */
using System;
using Components.Structs;
using Unity.Entities;
using Utility.EnumsStorage;

namespace Components
{
    [Serializable]
    public struct UnitsShopItem : IBufferElementData
    {
        public BlobAssetReference<UnitsShopItemData> value;
    }
}
