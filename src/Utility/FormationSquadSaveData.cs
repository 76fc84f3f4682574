/*
 * One squad's saved formation entry: a squad flag integer with its own int2 factor and density.
 */
using UnityEngine;
using Unity.Mathematics;

namespace Utility {
    [System.Serializable]
    public struct FormationSquadSaveData {
        public int squadFlag;
        public int2 formationFactor;
        public float formationDensity;
    }
}
