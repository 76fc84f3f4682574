/*
 * Component holding an integer undead stall capacity.
 */
using System;
using Unity.Entities;

namespace Components
{
    [Serializable]
    public struct UndeadStall : IComponentData
    {
        public int capacity;
    }
}
