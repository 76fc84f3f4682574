/*
 * Describes a window of a block as an offset and a length. IsInRange checks an index relative to
 * the start of that window, not to the whole block.
 */
using Unity.Collections.LowLevel.Unsafe;

namespace Utility.NativeContainers.MemoryManagement
{
    public readonly struct MemoryMarkup
    {
        public readonly int Offset;
        public readonly int Length;

        public MemoryMarkup(int offset, int length)
        {
            Offset = offset;
            Length = length;
        }
        
        public bool IsInRange(int itemIndex)
        {
            return itemIndex >= 0 && itemIndex < Length;
        }

        public void CheckIndex(int index) { }
    }
}
