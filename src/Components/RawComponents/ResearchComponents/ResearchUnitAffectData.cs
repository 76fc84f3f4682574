/*
 * Research component holding a UnitBaseData value, which GetData returns unchanged.
 */
using Components.Structs;
using Unity.Entities;
using Unity.Mathematics;
using Utility.InterfacesStorage;

namespace Components.RawComponents.ResearchComponents
{
    [System.Serializable]
    public struct ResearchUnitAffectData : IComponentData, IResearchAffectProvider<UnitBaseData>
    {
        public UnitBaseData value;
        public UnitBaseData GetData()
        {
            return value;
        }
    }
}
