/*
 * WaveHolder tracks one wave's id and status flags; WaveHolderReference links an entity to its
 * holder entity and wave component id.
 */
using System;
using Unity.Entities;

namespace Components
{
    [Serializable]
    public struct WaveHolder : IComponentData
    {
        public int waveId;
        public bool major;
        public bool mapped;
        public bool fullySpawned;
        public bool waveDestroyed;
    }

    [Serializable]
    public struct WaveHolderReference : IComponentData
    {
        public Entity value;
        public int waveComponentId;
    }
}
