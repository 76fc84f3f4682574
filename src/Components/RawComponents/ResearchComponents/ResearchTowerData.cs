/*
 * Research component holding a TowerUnitModify value, which GetData returns unchanged.
 */
using Components.Structs;
using Unity.Entities;
using Unity.Mathematics;
using Utility.InterfacesStorage;

namespace Components.RawComponents.ResearchComponents
{
    [System.Serializable]
    public struct ResearchTowerData : IComponentData, IResearchAffectProvider<TowerUnitModify>
    {
        public TowerUnitModify value;
        public TowerUnitModify GetData()
        {
            return value;
        }
    }
}
