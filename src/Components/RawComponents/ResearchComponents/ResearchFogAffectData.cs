/*
 * Research component storing an AffectFogBaseData value, which GetData returns unchanged to
 * IResearchAffectProvider consumers.
 */
using Components.Structs;
using Unity.Entities;
using Utility.EnumsStorage;
using Utility.InterfacesStorage;

namespace Components.RawComponents.ResearchComponents
{
    [System.Serializable]
    public struct ResearchFogAffectData : IComponentData, IResearchAffectProvider<AffectFogBaseData>
    {
        public AffectFogBaseData value;
        public AffectFogBaseData GetData()
        {
            return value;
        }
    }
}
