/*
 * Orders IntEntityCompareItem by value; Default ascends and Inverse descends.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;

namespace Utility
{
    public struct IntEntityComparer : IComparer<IntEntityCompareItem>
    {
        public static IntEntityComparer Default => new IntEntityComparer { _inverse = false };
        public static IntEntityComparer Inverse => new IntEntityComparer { _inverse = true };
        private bool _inverse;

        public int Compare(IntEntityCompareItem x, IntEntityCompareItem y)
        {
            if (_inverse == false)
            {
                return x.value.CompareTo(y.value);
            }

            // Negating flips the order, e.g. a result of 1 becomes -1.
            return -x.value.CompareTo(y.value);
        }
    }
}
