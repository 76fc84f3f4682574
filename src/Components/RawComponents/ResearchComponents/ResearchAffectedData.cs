/*
 * Research component pointing at the entity the research affects.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents.ResearchComponents
{
    [Serializable]
    public struct ResearchAffectedData : IComponentData
    {
        public Entity affect;
    }
}
