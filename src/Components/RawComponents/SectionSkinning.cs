/*
 * Component holding a reference to one section skinning entity.
 */
using Unity.Entities;

namespace Components.RawComponents
{
    [System.Serializable]
    public struct SectionSkinning : IComponentData
    {
        public Entity entity;
    }
}
