/*
 * Holds cursor state for a scan over slots, which HasNext ends at whichever limit is reached
 * first.
 */
namespace Utility.NativeContainers.UniformContainers
{
    public struct NativeIndexedMultiListIterator
    {
        internal int InternalIndex;
        
        internal int ItemCount;
        internal int ItemCapacity;
        
        internal int ItemIndex;
        internal int FoundedCount;
        
        internal bool HasNext()
        {
            // The scan ends once every slot is visited or ItemCount items are found, e.g. with 3
            // of 3 found at slot 5 of 10 it stops early.
            return ItemIndex < ItemCapacity && FoundedCount < ItemCount;
        }
    }
}
