/*
 * Research effect on a producer, stored as a whole ProducerBaseData value.
 */
using System;
using Components.Structs;
using Unity.Entities;

namespace Components.RawComponents.ResearchComponents
{
    [Serializable]
    public struct ResearchProducerAffectData : IComponentData
    {
        public ProducerBaseData value;
    }
}
