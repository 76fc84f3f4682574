/*
 * Component referencing immutable unit size data through a blob.
 */
using System;
using Components.Structs;
using Unity.Entities;

namespace Components
{
    [Serializable]
    public struct UnitSizeBase : IComponentData
    {
        public BlobAssetReference<UnitSizeBaseData> value;
    }
}
