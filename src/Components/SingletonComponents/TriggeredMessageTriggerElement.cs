/*
 * Buffer element holding the index of a triggered message trigger.
 */
using System;
using Unity.Entities;

namespace Components.SingletonComponents
{
    [Serializable]
    public struct TriggeredMessageTriggerElement : IBufferElementData
    {
        public int triggerIndex;
    }
}
