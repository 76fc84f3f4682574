/*
 * Component holding an integer undead army capacity.
 */
using System;
using Unity.Entities;

namespace Components
{
    [Serializable]
    public struct UndeadArmyLimiter : IComponentData
    {
        public int capacity;
    }
}
