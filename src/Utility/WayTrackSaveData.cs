/*
 * Serializable path record: a reference id, a float2 point list and the current index into that
 * list.
 */
using Unity.Mathematics;
using UnityEngine;

namespace Utility {
    [System.Serializable]
    public struct WayTrackSaveData {
        public int referenceId;
        public int currentIndex;
        public float2[] points;
    }
}
