/*
 * Two building components. ConstructionWorkCollector tracks construction progress and a bit-flag
 * construction state. It also keeps a worker count, which it exposes as its reserve through
 * IResourceReserve. RepairPersistentCollector accumulates six resource amounts collected for a
 * repair and reports whether all of them are still zero.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Utility.EnumsStorage;
using static Utility.Extensions;
using Utility.InterfacesStorage;

namespace Components.RawComponents
{
    [Serializable]
    public struct ConstructionWorkCollector : IComponentData, IResourceReserve
    {
        public ConstructionState ConstructionState;
        
        public float WorkAmountRequired;
        public float WorkAmountDone;

        public int WorkersCount;

        public bool IsBitSet(ConstructionState flag)
        {
            // True when any bit of flag is set; for flag None the AND is zero, so the result is
            // false.
            return (ConstructionState & flag) > 0;
        }

        public bool IsAllBitSet(ConstructionState flag)
        {
            // Every bit of flag must be set, and None is rejected; without the second check, None
            // would pass because x & 0 == 0.
            return (ConstructionState & flag) == flag && flag > ConstructionState.None;
        }

        public void SetBit(ConstructionState flag)
        {
            ConstructionState |= flag;
        }

        public void UnsetBit(ConstructionState flag)
        {
            // Clears the bits on the byte value of the state. For example, state 0b0110 with flag
            // 0b0010 gives 0b0100.
            ConstructionState = (ConstructionState)((byte) ConstructionState & ~(byte) flag);
        }

        public bool WorkAmountFullyFilled
        {
            // Done is compared with required directly, so a required amount of zero counts as
            // filled from the start.
            get => WorkAmountDone >= WorkAmountRequired;
        }

        public int CurrentReserve()
        {
            // Callers of IResourceReserve see the worker count itself as the reserve.
            return WorkersCount;
        }

        /// <summary>
        /// One more builder on the way.
        /// </summary>
        public void IncreaseReserve()
        {
            IncreaseReserve(1);
        }

        public void IncreaseReserve(int value)
        {
            WorkersCount += value;
        }

        public void DecreaseReserve(int value)
        {
            // There is no floor at zero: decreasing by more than the count leaves WorkersCount
            // negative.
            WorkersCount -= value;
        }
    }
    
    [Serializable]
    public struct RepairPersistentCollector : IComponentData
    {
        public float MoneyPriceCollected;
        public float WoodPriceCollected;
        public float StonePriceCollected;
        public float IronPriceCollected;
        public float SpiritPriceCollected;
        public float BonesPriceCollected;

        public bool Empty()
        {
            // The comparison is exact, so any nonzero remainder, however small, makes the
            // collector non-empty.
            return MoneyPriceCollected == 0 && WoodPriceCollected == 0 && StonePriceCollected == 0 &&
                   IronPriceCollected == 0 && SpiritPriceCollected == 0 && BonesPriceCollected == 0;
        }
    }
}
