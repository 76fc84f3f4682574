/*
 * Heap elements are comparable, equatable structs that carry their own HeapIndex.
 */
using System;

namespace Utility.NativeContainers
{
    public interface INativeHeapItem<T> : IComparable<T>, IEquatable<T> where T : struct
    {
        int HeapIndex { get; set; }
    }
}
