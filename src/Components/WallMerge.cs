/*
 * Wall merge component holding a blob reference to one integer.
 */
using Unity.Entities;

namespace Components
{
    public struct WallMerge : IComponentData
    {
        public BlobAssetReference<int> Blob;
    }
}
