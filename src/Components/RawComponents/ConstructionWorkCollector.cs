/*
 * Serializable value type holding a construction state, the required and completed work amounts,
 * and a worker count.
 */
using System;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Components.RawComponents
{
    [Serializable]
    public struct ConstructionWorkCollector
    {
        public EnumsStorage.ConstructionState ConstructionState;
        public float WorkAmountRequired;
        public float WorkAmountDone;
        public int WorkersCount;
    }
}
