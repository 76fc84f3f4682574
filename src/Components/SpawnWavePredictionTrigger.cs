/*
 * Trigger component carrying the wave id for a wave prediction.
 */
using System;
using Unity.Entities;

namespace Components
{
    [Serializable]
    public struct SpawnWavePredictionTrigger : IComponentData
    {
        public int waveId;
    }
}
