/*
 * Work radius as an integer current value and its maximum.
 */
using System;
using Unity.Entities;

namespace Components
{
    [Serializable]
    public struct WorkRadius : IComponentData
    {
        public int Value, MaxValue;
    }
}
