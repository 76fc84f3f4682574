/*
 * Resource and work cost bundle with helpers to test for emptiness, scale by a float with
 * truncating, floor or ceiling rounding, divide with floor rounding, and add or subtract costs.
 * Scaling and the float + operator build a new value, so they carry the two multipliers over but
 * leave workAmountPriceRepair at 0. The PriceBaseData + and - operators start from a copy of the
 * left operand, so its multipliers and repair price stay as they are. The emptiness checks, Equals
 * and ToString each look at a different subset of fields.
 */
using System;
using Unity.Burst;
using UnityEngine;
using Unity.Mathematics;

namespace Components.Structs
{
    [Serializable]
    public struct PriceBaseData
    {
        public int foodPrice;
        public int woodPrice;
        public int stonePrice;
        public int ironPrice;
        public int moneyPrice;
        public int peoplePrice;
        public int soulsPrice;
        public int bonesPrice;
        public int spiritPrice;
        public int allowancePrice;
        public int spreaderPrice;
        public int workAmountPrice;
        
        /// <summary>
        /// No arithmetic method combines workAmountPriceRepair and IsEmpty skips it, yet Equals
        /// compares it.
        /// </summary>
        public int workAmountPriceRepair;
        /// <summary>
        /// Min only clamps values entered in the inspector; a default-constructed value still holds
        /// 0 here, which is what IsEmpty tests for.
        /// </summary>
        [Min(0.001f)]
        public float totalWorkAmountMultiplier;
        
        [Min(0.001f)]
        public float totalRepairWorkAmountMultiplier ;

        /// <summary>
        /// Checks 12 integer prices and both multipliers against 0 and leaves out
        /// workAmountPriceRepair; a value with multipliers of 0.001 or more is therefore never
        /// empty, even when every price is 0.
        /// </summary>
        public bool IsEmpty()
        {
            return foodPrice == 0
                   && woodPrice == 0
                   && stonePrice == 0
                   && ironPrice == 0
                   && moneyPrice == 0
                   && peoplePrice == 0
                   && soulsPrice == 0
                   && workAmountPrice == 0
                   && spiritPrice == 0
                   && bonesPrice == 0
                   && allowancePrice == 0
                   && spreaderPrice == 0
                   && totalWorkAmountMultiplier == 0
                   && totalRepairWorkAmountMultiplier == 0;
        }

        /// <summary>
        /// Checks only the 11 resource prices and ignores workAmountPrice, workAmountPriceRepair
        /// and the multipliers, so a cost made only of work counts as empty here.
        /// </summary>
        public bool IsEmptyResources()
        {
            return foodPrice == 0
                   && woodPrice == 0
                   && stonePrice == 0
                   && ironPrice == 0
                   && moneyPrice == 0
                   && peoplePrice == 0
                   && soulsPrice == 0
                   && spiritPrice == 0
                   && bonesPrice == 0
                   && allowancePrice == 0
                   && spreaderPrice == 0;
        }

        /// <summary>
        /// NaN becomes 0, giving all prices 0; the int cast truncates toward zero, e.g. 7 * 1.5 =
        /// 10.5 gives 10 and -7 * 1.5 = -10.5 gives -10.
        /// </summary>
        public PriceBaseData Multiply(float multiplier)
        {
            multiplier = float.IsNaN(multiplier) ? 0.0f : multiplier;
            return new PriceBaseData()
            {
                foodPrice = (int) (foodPrice * multiplier),
                woodPrice = (int) (woodPrice * multiplier),
                stonePrice = (int) (stonePrice * multiplier),
                ironPrice = (int) (ironPrice * multiplier),
                moneyPrice = (int) (moneyPrice * multiplier),
                peoplePrice = (int) (peoplePrice * multiplier),
                soulsPrice = (int) (soulsPrice * multiplier),
                spiritPrice = (int) (spiritPrice * multiplier),
                workAmountPrice = (int) (workAmountPrice * multiplier),
                bonesPrice = (int) (bonesPrice * multiplier),
                allowancePrice = (int)(allowancePrice * multiplier),
                spreaderPrice = (int) (spreaderPrice * multiplier),
                totalWorkAmountMultiplier = totalWorkAmountMultiplier,
                totalRepairWorkAmountMultiplier = totalRepairWorkAmountMultiplier
            };
        }
        
        /// <summary>
        /// Differs from Multiply only for negative fractional products: -10.5 floors to -11 where
        /// Multiply gives -10, while 10.5 still gives 10.
        /// </summary>
        public PriceBaseData MultiplyWithFloorRounding(float multiplier)
        {
            multiplier = float.IsNaN(multiplier) ? 0.0f : multiplier;
            return new PriceBaseData()
            {
                foodPrice = (int) math.floor(foodPrice * multiplier),
                woodPrice = (int) math.floor(woodPrice * multiplier),
                stonePrice = (int) math.floor(stonePrice * multiplier),
                ironPrice = (int) math.floor(ironPrice * multiplier),
                moneyPrice = (int) math.floor(moneyPrice * multiplier),
                peoplePrice = (int) math.floor(peoplePrice * multiplier),
                soulsPrice = (int) math.floor(soulsPrice * multiplier),
                spiritPrice = (int) math.floor(spiritPrice * multiplier),
                workAmountPrice = (int) math.floor(workAmountPrice * multiplier),
                bonesPrice = (int) math.floor(bonesPrice * multiplier),
                allowancePrice = (int)math.floor(allowancePrice * multiplier),
                spreaderPrice = (int) math.floor(spreaderPrice * multiplier),
                totalWorkAmountMultiplier = totalWorkAmountMultiplier,
                totalRepairWorkAmountMultiplier = totalRepairWorkAmountMultiplier
            };
        }
        
        /// <summary>
        /// Rounds up, e.g. 7 * 1.5 = 10.5 gives 11 and 3 * 0.1 gives 1, so any positive product
        /// below 1 still costs 1.
        /// </summary>
        public PriceBaseData MultiplyWithCeilRounding(float multiplier)
        {
            multiplier = float.IsNaN(multiplier) ? 0.0f : multiplier;
            return new PriceBaseData()
            {
                foodPrice = (int) math.ceil(foodPrice * multiplier),
                woodPrice = (int) math.ceil(woodPrice * multiplier),
                stonePrice = (int) math.ceil(stonePrice * multiplier),
                ironPrice = (int) math.ceil(ironPrice * multiplier),
                moneyPrice = (int) math.ceil(moneyPrice * multiplier),
                peoplePrice = (int) math.ceil(peoplePrice * multiplier),
                soulsPrice = (int) math.ceil(soulsPrice * multiplier),
                spiritPrice = (int) math.ceil(spiritPrice * multiplier),
                workAmountPrice = (int) math.ceil(workAmountPrice * multiplier),
                bonesPrice = (int) math.ceil(bonesPrice * multiplier),
                allowancePrice = (int)math.ceil(allowancePrice * multiplier),
                spreaderPrice = (int) math.ceil(spreaderPrice * multiplier),
                totalWorkAmountMultiplier = totalWorkAmountMultiplier,
                totalRepairWorkAmountMultiplier = totalRepairWorkAmountMultiplier
            };
        }
        
        /// <summary>
        /// A NaN divider becomes 1 and leaves the prices unchanged; otherwise each price is divided
        /// and floored, e.g. 7 / 2 = 3.5 gives 3 and -7 / 2 gives -4.
        /// </summary>
        public PriceBaseData DivideWithFloorRounding(float divider)
        {
            divider = float.IsNaN(divider) ? 1.0f : divider;
            return new PriceBaseData()
            {
                foodPrice = (int) math.floor(foodPrice / divider),
                woodPrice = (int) math.floor(woodPrice / divider),
                stonePrice = (int) math.floor(stonePrice / divider),
                ironPrice = (int) math.floor(ironPrice / divider),
                moneyPrice = (int) math.floor(moneyPrice / divider),
                peoplePrice = (int) math.floor(peoplePrice / divider),
                soulsPrice = (int) math.floor(soulsPrice / divider),
                spiritPrice = (int) math.floor(spiritPrice / divider),
                workAmountPrice = (int) math.floor(workAmountPrice / divider),
                bonesPrice = (int) math.floor(bonesPrice / divider),
                allowancePrice = (int)math.floor(allowancePrice / divider),
                spreaderPrice = (int) math.floor(spreaderPrice / divider),
                totalWorkAmountMultiplier = totalWorkAmountMultiplier,
                totalRepairWorkAmountMultiplier = totalRepairWorkAmountMultiplier
            };
        }

        /// <summary>
        /// a arrives as a copy, so neither operand changes; the 12 integer prices are summed, while
        /// the multipliers and workAmountPriceRepair come from a alone.
        /// </summary>
        public static PriceBaseData operator +(PriceBaseData a, PriceBaseData b)
        {
            a.foodPrice += b.foodPrice;
            a.woodPrice += b.woodPrice;
            a.stonePrice += b.stonePrice;
            a.ironPrice += b.ironPrice;
            a.moneyPrice += b.moneyPrice;
            a.peoplePrice += b.peoplePrice;
            a.soulsPrice += b.soulsPrice;
            a.spiritPrice += b.spiritPrice;
            a.workAmountPrice += b.workAmountPrice;
            a.bonesPrice += b.bonesPrice;
            a.allowancePrice += b.allowancePrice;
            a.spreaderPrice += b.spreaderPrice;
            return a;
        }

        
        /// <summary>
        /// Adds b to each of the 12 prices and truncates, e.g. 10 + 0.7 gives 10 and 10 + (-0.5) =
        /// 9.5 gives 9; workAmountPriceRepair comes out 0.
        /// </summary>
        public static PriceBaseData operator +(PriceBaseData a, float b)
        {
            return new PriceBaseData
            {
                foodPrice = (int) (a.foodPrice + b),
                woodPrice = (int) (a.woodPrice + b),
                stonePrice = (int) (a.stonePrice + b),
                ironPrice = (int) (a.ironPrice + b),
                moneyPrice = (int) (a.moneyPrice + b),
                peoplePrice = (int) (a.peoplePrice + b),
                soulsPrice = (int) (a.soulsPrice + b),
                spiritPrice = (int) (a.spiritPrice + b),
                workAmountPrice = (int) (a.workAmountPrice + b),
                bonesPrice = (int) (a.bonesPrice + b),
                allowancePrice = (int) (a.allowancePrice + b),
                spreaderPrice = (int) (a.spreaderPrice + b),
                totalWorkAmountMultiplier = a.totalWorkAmountMultiplier,
                totalRepairWorkAmountMultiplier = a.totalRepairWorkAmountMultiplier
            };
        }

        /// <summary>
        /// Works like +, so results can go negative, e.g. food 5 - 8 gives -3; the multipliers and
        /// workAmountPriceRepair stay as in a.
        /// </summary>
        public static PriceBaseData operator -(PriceBaseData a, PriceBaseData b)
        {
            a.foodPrice -= b.foodPrice;
            a.woodPrice -= b.woodPrice; 
            a.stonePrice -= b.stonePrice;
            a.ironPrice -= b.ironPrice;
            a.moneyPrice -= b.moneyPrice;
            a.peoplePrice -= b.peoplePrice;
            a.soulsPrice -= b.soulsPrice;
            a.spiritPrice -= b.spiritPrice;
            a.bonesPrice -= b.bonesPrice; 
            a.workAmountPrice -= b.workAmountPrice;
            a.allowancePrice -= b.allowancePrice;
            a.spreaderPrice -= b.spreaderPrice;
            return a;
        }

        /// <summary>
        /// Every integer field must match exactly and the multipliers within 0.0001; as a typed
        /// overload, it is chosen over object.Equals only when the argument's static type is
        /// PriceBaseData.
        /// </summary>
        public bool Equals(PriceBaseData other)
        {
            return foodPrice == other.foodPrice && woodPrice == other.woodPrice && stonePrice == other.stonePrice &&
                   ironPrice == other.ironPrice && moneyPrice == other.moneyPrice && peoplePrice == other.peoplePrice &&
                   soulsPrice == other.soulsPrice && spiritPrice == other.spiritPrice &&
                   workAmountPrice == other.workAmountPrice &&
                   math.abs(totalWorkAmountMultiplier - other.totalWorkAmountMultiplier) < 0.0001f &&
                   math.abs(totalRepairWorkAmountMultiplier - other.totalRepairWorkAmountMultiplier) < 0.0001f &&
                   workAmountPriceRepair == other.workAmountPriceRepair && bonesPrice == other.bonesPrice &&
                   allowancePrice == other.allowancePrice && spreaderPrice == other.spreaderPrice;
        }
        /// <summary>
        /// Prints only the 11 resource prices and omits workAmountPrice, workAmountPriceRepair and
        /// the multipliers.
        /// </summary>
        public override string ToString()
        {
            return "Food=" + foodPrice  + ", Wood=" + woodPrice +
                   ", Stone=" + stonePrice  + ", Iron=" + ironPrice +
                   ", Money=" + moneyPrice  + ", Souls=" + soulsPrice +
                   ", People=" + peoplePrice +  ", Bones=" + bonesPrice +
                   ", Spirit=" + spiritPrice + ", Allowance=" + allowancePrice + ", Spreader=" + spreaderPrice;
        }
    }
}
