/*
 * Saves a gravedigger's job: its reference, target cemetery and corpse references, a free point at
 * each and the direction flag.
 */
using System;
using Unity.Mathematics;

namespace Utility
{
    [Serializable]
    public struct GravediggerSaveData
    {
        public int applyReferenceId;
        public int targetCemeteryReferenceId;
        public int targetCorpseReferenceId;
        public int2 cemeteryFreePoint;
        public int2 corpseFreePoint;
        public bool toCemetery;
    }
}
