/*
 * UndeadConverterBase wraps a blob reference to UndeadConverterBaseData, an immutable resource
 * type and count.
 */
using Components.Commands;
using Unity.Entities;
using Unity.Mathematics;
using Utility.EnumsStorage;

namespace Components.RawComponents
{
    [System.Serializable]
    public struct UndeadConverterBase : IComponentData
    {
        public BlobAssetReference<UndeadConverterBaseData> value;
    }

    /// <summary>
    /// Not a component itself; it is the payload type of the blob reference above.
    /// </summary>
    [System.Serializable]
    public struct UndeadConverterBaseData
    {
        public ResourceType type;
        public int count;
    }
}
