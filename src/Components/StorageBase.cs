/*
 * Storage component referencing immutable StorageBaseData through a blob.
 */
using System;
using Components.Structs;
using Unity.Entities;

namespace Components
{
    [Serializable]
    public struct StorageBase : IComponentData
    {
        public BlobAssetReference<StorageBaseData> value;
    }
}
