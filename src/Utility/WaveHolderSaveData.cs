using System;

namespace Utility
{
    /// <summary>
    /// Saved state of one wave holder: its reference id, the wave it spawns and the wave's
    /// progress flags. The fields follow the wave holder property bag.
    /// </summary>
    [Serializable]
    public struct WaveHolderSaveData
    {
        public int referenceId;
        public int waveId;
        public bool mapped;
        public bool fullySpawned;
        public bool waveDestroyed;
        public bool major;
    }
}
