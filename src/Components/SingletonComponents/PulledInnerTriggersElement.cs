/*
 * Buffer element recording one pulled inner trigger as an integer.
 */
using System;
using Unity.Entities;

namespace Components.SingletonComponents
{
    [Serializable]
    public struct PulledInnerTriggersElement : IBufferElementData
    {
        public int value;
    }
}
