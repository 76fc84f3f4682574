/*
 * Research effect on a resource source, stored as a whole ResourceSourceBaseData value.
 */
using System;
using Components.Structs;
using Unity.Entities;

namespace Components.RawComponents.ResearchComponents
{
    [Serializable]
    public struct ResearchResourceAffectData : IComponentData
    {
        public ResourceSourceBaseData value;
    }
}
