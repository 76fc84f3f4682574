/*
 * Runtime state for a wave component: its side, point group index, point index and count, and the
 * next spawn time.
 */
using Unity.Entities;
using UnityEngine;

namespace Systems
{
    [System.Serializable]
    public struct WaveComponentDynamicData
    {
        public ScriptableObjectDefinitions.WaveSide pointGroupSide;
        public int pointGroupIndex;
        public int pointIndex;
        public int pointsCount;
        public float nextSpawnTime;
    }
}
