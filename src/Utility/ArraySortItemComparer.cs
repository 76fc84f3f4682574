/*
 * Orders ArraySortItem<T> by Value; Default sorts ascending and Inverse sorts descending.
 */
using Attributes;
using System;
using System.Collections.Generic;

namespace Utility
{
    public struct ArraySortItemComparer<T> : IComparer<ArraySortItem<T>> where T : unmanaged, IComparable<T>
    {
        public static ArraySortItemComparer<T> Default { get; } = new ArraySortItemComparer<T> { _isInverse = false };
        public static ArraySortItemComparer<T> Inverse { get; } = new ArraySortItemComparer<T> { _isInverse = true };
        private bool _isInverse;

        [ExcludeFromDocs]
        public int Compare(ArraySortItem<T> x, ArraySortItem<T> y)
        {
            // The sign is flipped for Inverse, e.g. a CompareTo result of 1 becomes -1.
            return x.Value.CompareTo(y.Value) * (_isInverse ? -1 : 1);
        }
    }
}
