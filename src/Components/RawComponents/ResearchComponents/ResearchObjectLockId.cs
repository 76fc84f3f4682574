/*
 * Component holding the research id that locks an object.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents.ResearchComponents
{
    [Serializable]
    public struct ResearchObjectLockId : IComponentData
    {
        public int ResearchId;
    }
}
