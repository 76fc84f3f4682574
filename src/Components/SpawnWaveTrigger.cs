/*
 * Trigger component naming the wave id to spawn.
 */
using System;
using Unity.Entities;

namespace Components
{
    [Serializable]
    public struct SpawnWaveTrigger : IComponentData
    {
        public int waveId;
    }
}
