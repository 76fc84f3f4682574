/*
 * Serializable wave settings: a delay, a maximum wave count and groups of float2 spawn points.
 */
using Unity.Mathematics;
using UnityEngine;

namespace Utility {
    [System.Serializable]
    public class WavesConfigSaved {
        public float waveDelay;
        public int waveMaximum;
        public WaveSpawnPointsSaved[] spawnPoints;

        /// <summary>
        /// The wrapper exists because Unity's serializer cannot store nested arrays such as
        /// float2[][] directly.
        /// </summary>
        [System.Serializable]
        public struct WaveSpawnPointsSaved {
            public float2[] points;
        }
    }
}
