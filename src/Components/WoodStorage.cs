/*
 * Keeps a wood count on the entity. The storage methods read the count, or add or subtract a value
 * directly with no clamping.
 */
using System;
using Unity.Entities;
using Utility.InterfacesStorage;

namespace Components
{
    [Serializable]
    public struct WoodStorage : IComponentData, IResourceStorage
    {
        public int stored;
        
        public int CurrentAmount() => stored;
        public void IncreaseAmount(int value) => stored += value;
        public void DecreaseAmount(int value) => stored -= value;
    }
}
