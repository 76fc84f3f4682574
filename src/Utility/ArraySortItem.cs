/*
 * Pairs an unmanaged comparable value with its index, so the original position travels with the
 * value through a sort.
 */
using System;

namespace Utility
{
    public struct ArraySortItem<T> where T : unmanaged, IComparable<T>
    {
        public int Index;
        public T Value;
    }
}
