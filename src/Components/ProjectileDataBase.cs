/*
 * Component holding a reference to projectile data stored in a blob. GetData returns a copy of
 * that blob's value for IResearchAffectProvider users.
 */
using System;
using Components.Structs;
using Unity.Entities;
using Utility.InterfacesStorage;

namespace Components
{
    [Serializable]
    public struct ProjectileDataBase : IComponentData, IResearchAffectProvider<ProjectileData>
    {
        public BlobAssetReference<ProjectileData> Value;
        
        public ProjectileData GetData()
        {
            return Value.Value;
        }
    }
}
