/*
 * Node for an A* search over regions. It holds the cost so far (gCost), the heuristic estimate
 * (hCost), the region and the parent region it was reached from, plus a heap slot index. Nodes are
 * ranked by total cost, and equality looks only at the region, so one region reached by two routes
 * counts as one node.
 */
using System;
using Unity.Collections;
using Utility.NativeContainers;

namespace Utility
{
    public struct AStarTopLevelNode : INativeHeapItem<AStarTopLevelNode>, IComparable<AStarTopLevelNode>,
        IEquatable<AStarTopLevelNode>
    {
        public int HeapIndex { get; set; }
        public int gCost;
        public int hCost;
        public int regionId;
        public int parentRegionId;

        public int fCost => gCost + hCost;

        [Attributes.ExcludeFromDocs]
        public override string ToString()
        {
            return $"( GCost:{gCost} HCost:{hCost} FCost:{fCost} R:{regionId} Parent:{parentRegionId} H:{HeapIndex})";
        }

        #region INTERFACES

        [Attributes.ExcludeFromDocs]
        public int CompareTo(AStarTopLevelNode other)
        {
            var compare = fCost.CompareTo(other.fCost);
            if (compare == 0)
            {
                compare = hCost.CompareTo(other.hCost);
            }

            // The result is negated so the cheaper node compares as greater. For example, fCost 10
            // against fCost 12 yields 1. When fCost ties, the node with the smaller hCost compares
            // as greater.
            return -compare;
        }

        [Attributes.ExcludeFromDocs]
        public bool Equals(AStarTopLevelNode other)
        {
            // Costs, parent and HeapIndex are ignored, so equality and hashing both depend on
            // regionId alone.
            return regionId == other.regionId;
        }

        [Attributes.ExcludeFromDocs]
        public override int GetHashCode()
        {
            return regionId;
        }

        #endregion
    }
}
