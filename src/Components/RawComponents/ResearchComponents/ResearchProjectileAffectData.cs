/*
 * Research component wrapping ProjectileData; the constructor sets it, and GetData returns it
 * unchanged through IResearchAffectProvider.
 */
using Components.Structs;
using Unity.Entities;
using Utility.EnumsStorage;
using Utility.InterfacesStorage;

namespace Components.RawComponents.ResearchComponents
{
    [System.Serializable]
    public struct ResearchProjectileAffectData : IComponentData, IResearchAffectProvider<ProjectileData>
    {
        public ProjectileData value;

        public ResearchProjectileAffectData(ProjectileData data)
        {
            value = data;
        }
        public ProjectileData GetData()
        {
            return value;
        }
    }
}
