/*
 * Research component storing a NavigationAgentBaseData value, which GetData returns unchanged to
 * IResearchAffectProvider consumers.
 */
using Components.Structs;
using Unity.Entities;
using Utility.EnumsStorage;
using Utility.InterfacesStorage;

namespace Components.RawComponents.ResearchComponents
{
    [System.Serializable]
    public struct ResearchNavigationAgentAffectData : IComponentData, IResearchAffectProvider<NavigationAgentBaseData>
    {
        public NavigationAgentBaseData value;
        public NavigationAgentBaseData GetData()
        {
            return value;
        }
    }
}
