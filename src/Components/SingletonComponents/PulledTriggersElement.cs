/*
 * Buffer element recording one pulled EventTrigger value.
 */
using System;
using ScriptableObjectDefinitions;
using Unity.Entities;

namespace Components.SingletonComponents
{
    [Serializable]
    public struct PulledTriggersElement : IBufferElementData
    {
        public EventTrigger trigger;
    }
}
