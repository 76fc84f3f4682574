/*
 * Entity component that holds a blob of fog-affecting data and an integer modifier total. GetData
 * reads the blob's value to satisfy the research-affect provider interface.
 */
using Components.Structs;
using Unity.Entities;
using Utility.InterfacesStorage;

namespace Components
{
    [System.Serializable]
    public struct AffectFogBase : IComponentData, IResearchAffectProvider<AffectFogBaseData>
    {
        public BlobAssetReference<AffectFogBaseData> value;
        public int modifierTotalValue;

        public AffectFogBaseData GetData()
        {
            return value.Value;
        }
    }
}
