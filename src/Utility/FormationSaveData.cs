/*
 * Serializable formation state: one current int2 factor and density, plus an array of stored
 * per-squad formation settings.
 */
using UnityEngine;
using Unity.Mathematics;

namespace Utility {
    [System.Serializable]
    public struct FormationSaveData {
        public int2 currentFormationFactor;
        public float currentFormationDensity;
        public FormationSquadSaveData[] squadStoredFormationFactors;
    }
}
