/*
 * Runtime sub-wave state: the next spawn time and whether this is the last sub-wave.
 */
using Unity.Entities;
using UnityEngine;

namespace Systems
{
    [System.Serializable]
    public struct SubWaveDynamicData
    {
        public float nextSpawnTime;
        public bool isLastSubWave;
    }
}
