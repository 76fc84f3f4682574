/*
 * Research component holding a HealthBaseData value that GetData returns unchanged.
 */
using Components.Structs;
using Unity.Entities;
using Utility.InterfacesStorage;

namespace Components.RawComponents.ResearchComponents
{
    [System.Serializable]
    public struct ResearchHealthAffectData : IComponentData, IResearchAffectProvider<HealthBaseData>
    {
        public HealthBaseData value;
        public HealthBaseData GetData()
        {
            return value;
        }
    }
}
