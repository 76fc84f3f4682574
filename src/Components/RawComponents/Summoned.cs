/*
 * Summon lifetime stored as one float with two sentinels: -999 from Null() and -500 from
 * SummonPersistent(); any other value comes from SummonWithTimer.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Components.RawComponents
{
    public struct Summoned : IComponentData
    {
        public float timeToDisappear;

        /// <summary>
        /// Sentinels are matched within 0.001, so a timer of -999 or -500 reads as null or
        /// persistent; the implicit float cast returns the raw value, sentinels included.
        /// </summary>
        public bool IsNull => math.abs(timeToDisappear + 999.0f) < 0.001f;
        public bool IsPersistent => math.abs(timeToDisappear + 500.0f) < 0.001f;

        public static implicit operator float(Summoned self)
        {
            return self.timeToDisappear;
        }

        public static Summoned Null()
        {
            return new Summoned(){timeToDisappear = -999.0f};
        }
        
        public static Summoned SummonWithTimer(float timeToDisappear)
        {
            return new Summoned(){timeToDisappear =  timeToDisappear};
        }

        public static Summoned SummonPersistent()
        {
            return new Summoned(){timeToDisappear = -500.0f};
        }
    }
}
