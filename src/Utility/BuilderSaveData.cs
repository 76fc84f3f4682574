/*
 * Saves a builder by its own reference id and the reference id of the building it works on.
 */
using System;

namespace Utility
{
    [Serializable]
    public struct BuilderSaveData
    {
        public int applyReferenceId;
        public int targetBuildingReferenceId;
    }
}
