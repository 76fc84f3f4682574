/*
 * Health settings with arithmetic operators that combine maxHealth, regenerationValue and
 * regenerationStartOffset field by field. Every operator copies deathAnimationLength from the left
 * operand and leaves lastProductionMaxHealth at 0, and equality compares only the three combined
 * fields.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;
using Unity.Mathematics;
using Utility.EnumsStorage;

namespace Components.Structs
{
    [System.Serializable]
    public struct HealthBaseData
    {
        public float maxHealth;
        public float lastProductionMaxHealth;
        public float regenerationValue;
        public float regenerationStartOffset;

        [HideInInspector]
        public float4 deathAnimationLength;

        /// <summary>
        /// Scales all three fields by b; e.g. maxHealth 100, regeneration 2 and offset 5 times 1.5
        /// give 150, 3 and 7.5.
        /// </summary>
        public static HealthBaseData operator *(HealthBaseData a, float b)
        {
            return new HealthBaseData()
            {
                maxHealth = a.maxHealth * b,
                regenerationValue = a.regenerationValue * b,
                regenerationStartOffset = a.regenerationStartOffset * b,
                deathAnimationLength = a.deathAnimationLength
            };
        }  
        
        /// <summary>
        /// Multiplies field by field, so b acts as a set of per-field multipliers, and b's death
        /// animation lengths are ignored.
        /// </summary>
        public static HealthBaseData operator *(HealthBaseData a, HealthBaseData b)
        {
            return new HealthBaseData()
            {
                maxHealth = a.maxHealth * b.maxHealth,
                regenerationValue = a.regenerationValue * b.regenerationValue,
                regenerationStartOffset = a.regenerationStartOffset * b.regenerationStartOffset,
                deathAnimationLength = a.deathAnimationLength
            };
        }
        
         /// <summary>
         /// Adds the same b to each field; e.g. adding 10 to 100, 2 and 5 gives 110, 12 and 15.
         /// </summary>
         public static HealthBaseData operator +(HealthBaseData a, float b)
        {
            return new HealthBaseData()
            {
                maxHealth = a.maxHealth + b,
                regenerationValue = a.regenerationValue + b,
                regenerationStartOffset = a.regenerationStartOffset + b,
                deathAnimationLength = a.deathAnimationLength
            };
        }
        /// <summary>
        /// Adds field by field and ignores b's death animation lengths.
        /// </summary>
        public static HealthBaseData operator +(HealthBaseData a, HealthBaseData b)
        {
            return new HealthBaseData()
            {
                maxHealth = a.maxHealth + b.maxHealth,
                regenerationValue = a.regenerationValue + b.regenerationValue,
                regenerationStartOffset = a.regenerationStartOffset + b.regenerationStartOffset,
                deathAnimationLength = a.deathAnimationLength
            };
        }

        
        /// <summary>
        /// The tolerance is float.Epsilon, the smallest positive float, so this is nearly an exact
        /// comparison; deathAnimationLength and lastProductionMaxHealth never affect the result.
        /// </summary>
        public static bool operator !=(HealthBaseData a, HealthBaseData b)
        {
            return Math.Abs(a.maxHealth - b.maxHealth) > float.Epsilon ||
                   Math.Abs(a.regenerationValue - b.regenerationValue) > float.Epsilon ||
                   Math.Abs(a.regenerationStartOffset - b.regenerationStartOffset) > float.Epsilon;
        }

        public static bool operator ==(HealthBaseData a, HealthBaseData b)
        {
            return !(a != b);
        }
    }
}
