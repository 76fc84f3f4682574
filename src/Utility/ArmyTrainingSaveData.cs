/*
 * Saves one unit training in progress: reference ids for it, the unit and the citizen, time left
 * and full time.
 */
using System;

namespace Utility
{
    [Serializable]
    public struct ArmyTrainingSaveData
    {
        public int ReferenceId;
        public int UnitId;
        public int CitizenEntityReferenceId;
        public float TimeToTrainingEnd;
        public float FullTime;
    }
}
