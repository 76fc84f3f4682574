/*
 * Resource amounts and population recorded for a day; DayIndex is Day minus one, so Day 1 maps to
 * index 0.
 */
using System;
using Components.RawComponents;

namespace Utility
{
    [Serializable]
    public struct ResourceStatData
    {
        public int Day;
        public CurrentWood Wood;
        public CurrentStone Stone;
        public CurrentIron Iron;
        public CurrentFood Food;
        public CurrentMoney Money;
        public CurrentSouls Souls;
        public CurrentBones Bones;
        public CurrentSpirit Spirit;
        public int Population;

        public int DayIndex => Day - 1;
    }
}
