/*
 * Buffer element holding the index of a triggered win trigger.
 */
using System;
using Unity.Entities;

namespace Components.SingletonComponents
{
    [Serializable]
    public struct TriggeredWinTriggerElement : IBufferElementData
    {
        public int triggerIndex;
    }
}
