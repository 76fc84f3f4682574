/*
 * Research component wrapping an AffectorParametersFloat; the constructor fills it, and GetData
 * returns it unchanged through IResearchAffectProvider.
 */
using Components.Structs;
using Unity.Entities;
using Utility.InterfacesStorage;

namespace Components.RawComponents.ResearchComponents
{
    [System.Serializable]
    public struct ResearchFoodConsumingAffectData : IComponentData, IResearchAffectProvider<AffectorParametersFloat>
    {
        public AffectorParametersFloat value;
        public AffectorParametersFloat GetData()
        {
            return value;
        }

        public ResearchFoodConsumingAffectData(AffectorParametersFloat affect)
        {
            value = affect;
        }
    }
}
