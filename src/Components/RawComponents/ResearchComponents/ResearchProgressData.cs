/*
 * Component holding a research's float progress.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents.ResearchComponents
{
    [Serializable]
    public struct ResearchProgressData : IComponentData
    {
        public float Progress;
    }
}
