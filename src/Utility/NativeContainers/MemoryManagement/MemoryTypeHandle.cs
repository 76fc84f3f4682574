/*
 * Records the byte size and alignment of an unmanaged type, so untyped blocks can turn element
 * counts into byte counts and allocate with the right alignment. Two handles are equal whenever
 * size and alignment match, so different types with the same layout cannot be told apart.
 */
using System;
using System.Diagnostics;
using Unity.Collections.LowLevel.Unsafe;

namespace Utility.NativeContainers.MemoryManagement
{
    public readonly struct MemoryTypeHandle
    {
        public readonly int SizeOf;
        public readonly int AlignOf; 

        private MemoryTypeHandle(int sizeOf, int alignOf)
        {
            SizeOf = sizeOf;
            AlignOf = alignOf;
        }

        public static MemoryTypeHandle GetTypeHandle<T>() where T : unmanaged
        {
            return new MemoryTypeHandle(UnsafeUtility.SizeOf<T>(), UnsafeUtility.AlignOf<T>());
        }
        
        public static bool operator ==(MemoryTypeHandle a, MemoryTypeHandle b) => a.SizeOf == b.SizeOf && a.AlignOf == b.AlignOf;
        public static bool operator !=(MemoryTypeHandle a, MemoryTypeHandle b) => !(a == b);

        public bool Equals(MemoryTypeHandle other) => SizeOf == other.SizeOf && AlignOf == other.AlignOf;

        public override bool Equals(object obj)
        {
            return obj is MemoryTypeHandle handle && Equals(handle);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplying by a prime before the XOR keeps size and alignment from cancelling
                // out, and unchecked lets the product wrap on overflow.
                return (SizeOf * 397) ^ AlignOf;
            }
        }

        
        
        /// <summary>
        /// This check compiles away unless ENABLE_UNITY_COLLECTIONS_CHECKS is defined. A default
        /// handle has size 0 and alignment 0, which marks one that was never filled by
        /// GetTypeHandle.
        /// </summary>
        [Conditional("ENABLE_UNITY_COLLECTIONS_CHECKS")]
        public void CheckDefault()
        {
            var empty = new MemoryTypeHandle();

            if (this == empty)
                throw new InvalidOperationException("Memory type handle has zero size and align.");
        }
    }
}
