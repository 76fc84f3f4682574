/*
 * Section building data: a view entity plus a blob reference to section building data.
 */
using System;
using Components.Structs;
using Unity.Entities;

namespace Components
{
    [Serializable]
    public struct SectionBuilding : IComponentData
    {
        public Entity viewEntity;
        public BlobAssetReference<SectionBuildingData> Blob;
    }
}
