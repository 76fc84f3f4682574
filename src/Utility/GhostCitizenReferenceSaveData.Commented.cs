/*
 * Links a ghost citizen to its holder by reference ids, with an optional index.
 */
using System;

namespace Utility
{
    [Serializable]
    public struct GhostCitizenReferenceSaveData
    {
        public int OptionalIndex;
        public int HolderReferenceId;
        public int CitizenReferenceId;
    }
}
