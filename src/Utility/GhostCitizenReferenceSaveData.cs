/*
 * Serializable triple of integers linking a holder and a citizen by reference id, plus an optional
 * index.
 */
using UnityEngine;

namespace Utility {
    [System.Serializable]
    public struct GhostCitizenReferenceSaveData {
        public int OptionalIndex;
        public int HolderReferenceId;
        public int CitizenReferenceId;
    }
}
