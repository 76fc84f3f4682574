/*
 * Raw native heap state: an untyped buffer pointer, a capacity and the current length.
 */
using System.Runtime.CompilerServices;

namespace Utility.NativeContainers
{
    internal unsafe struct UnsafeNativeHeapData
    {
        internal void* Buffer;
        internal int  HeapCapacity;
        internal int  Length;
    }
}
