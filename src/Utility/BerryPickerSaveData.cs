/*
 * Saves a berry picker's job: its own reference, the target storage and bush references, a free
 * grid point at each, the direction flag toStorage and gathering time.
 */
using System;
using Unity.Mathematics;

namespace Utility
{
    [Serializable]
    public struct BerryPickerSaveData
    {
        public int applyReferenceId;
        public int targetFoodStorageReferenceId;
        public int targetBerryReferenceId;
        public int2 storageFreePoint;
        public int2 berryFreePoint;
        public bool toStorage;
        public float gatheringTime;
    }
}
