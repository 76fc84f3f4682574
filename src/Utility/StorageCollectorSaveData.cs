/*
 * Stored amounts of six kinds, including corpses and bones; BuildingSaveData.storage holds one of
 * these.
 */
using System;

namespace Utility
{
    [Serializable]
    public struct StorageCollectorSaveData
    {
        public int foodStored;
        public int corpsesStored;
        public int stoneStored;
        public int ironStored;
        public int woodStored;
        public int boneStored;
    }
}
