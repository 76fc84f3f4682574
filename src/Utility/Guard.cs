/*
 * Argument and state checks that throw standard exceptions. The three Check methods are marked
 * Conditional, so their calls, arguments included, are removed unless
 * ENABLE_UNITY_COLLECTIONS_CHECKS is defined. The Verify methods run in every build, and their
 * names and messages use fixed-size strings that are converted to managed strings only when a
 * check fails.
 */
using System;
using System.Diagnostics;
using Unity.Collections;
using Utility.Uniform;


namespace Utility
{
    public static class Guard
    {
        [Conditional("ENABLE_UNITY_COLLECTIONS_CHECKS")]
        public static void CheckAllocator(Allocator allocator)
        {
            // Rejects Allocator.Invalid and Allocator.None, the values at or below None; every
            // higher value passes.
            if (allocator <= Allocator.None)
            {
                throw new ArgumentException("Allocator must be Temp, TempJob or Persistent.", nameof(allocator));
            }
        }

        [Conditional("ENABLE_UNITY_COLLECTIONS_CHECKS")]
        public static void CheckCapacity(int capacity)
        {
            // Zero and negative capacities throw, and 1 is the smallest accepted.
            if (capacity <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be more 0.");
            }
        }

        [Conditional("ENABLE_UNITY_COLLECTIONS_CHECKS")]
        public static void CheckUniformSpace(UniformSpace space)
        {
            if (!space.IsValid())
            {
                throw new InvalidOperationException("Uniform space is invalid.");
            }
        }

        public static void VerifyArgumentExceedCapacity(int capacity, int exceedCapacity)
        {
            // The new capacity must be strictly larger. With capacity 8, a request of 8 throws and
            // 9 passes.
            if (exceedCapacity <= capacity)
            {
                throw new ArgumentOutOfRangeException(nameof(exceedCapacity), $"Reduce capacity is not allowed.");
            }
        }

        public static void VerifyArgumentIndex(int index, int capacity)
        {
            // Accepts 0 to capacity - 1. With capacity 4, index 4 throws.
            if (index < 0 || index >= capacity)
            {
                throw new ArgumentOutOfRangeException(nameof(index), $"Index '{index}' is out of range [0;{capacity}].");
            }
        }

        public static void VerifyArgumentTypeSize(int typeSize, int compareSize)
        {
            // Requires an exact size match, with no tolerance for padding.
            if (typeSize != compareSize)
            {
                throw new ArgumentException($"Type has'{typeSize}' size, but expected '{compareSize}'.");
            }
        }

        public static void Verify(bool conditional, FixedString128Bytes message)
        {
            if (!conditional)
            {
                throw new InvalidOperationException(message.ToString()); 
            }
        }

        /// <summary>
        /// The null checks throw NullReferenceException, while the VerifyArgument variants below
        /// throw ArgumentNullException for the same condition.
        /// </summary>
        public static void VerifyNotNull<T>(T obj, FixedString32Bytes name) where T : class
        {
            if(obj == null)
            {
                throw new NullReferenceException("Object '" + name +
                    "' is null.");
            }
        }

        public static unsafe void VerifyNotNull(void* ptr, FixedString32Bytes name)
        {
            if (ptr == null)
            {
                throw new NullReferenceException("Object '" + name +
                    "' is null.");
            }
        }

        /// <summary>
        /// Inverse check: throws when the pointer is already set, for example before allocating
        /// into it a second time.
        /// </summary>
        public static unsafe void VerifyIsNull(void* ptr, FixedString32Bytes name)
        {
            if (ptr != null)
            {
                throw new InvalidOperationException("Object '" + name +
                    "' is not null.");
            }
        }

        public static void VerifyArgumentNotNull<T>(T obj, FixedString32Bytes argumentName) where T : class
        {
            if (obj == null)
            {
                throw new ArgumentNullException("Argument '" + argumentName +
                    "' is null.");
            }
        }
        
        public static unsafe void VerifyArgumentNotNull(void* argument, FixedString32Bytes argumentName)
        {
            if (argument == null)
            {
                throw new ArgumentNullException("Argument '" + argumentName +
                    "' is null.");
            }
        }
    }
}
