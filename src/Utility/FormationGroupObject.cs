/*
 * Immutable entry that sorts by groupId, then priority, then objectId, so each group's entries are
 * contiguous and ordered by priority.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Utility
{
    [Serializable]
    public readonly struct FormationGroupObject : IComparable<FormationGroupObject>
    {
        public readonly int groupId;
        public readonly int objectId;
        public readonly int priority;

        public FormationGroupObject(int groupId, int objectId, int priority)
        {
            this.groupId = groupId;
            this.objectId = objectId;
            this.priority = priority;
        }

        /// <summary>
        /// The struct is readonly, so a changed priority is returned as a new value with the same
        /// ids.
        /// </summary>
        public FormationGroupObject MovePriority(int newPriority)
        {
            return new FormationGroupObject(groupId, objectId, newPriority);
        }

        /// <summary>
        /// E.g. (group 1, object 5, priority 2) against (group 1, object 3, priority 4): groups
        /// tie, 2 &lt; 4 gives a negative result, so the first sorts first despite its larger
        /// objectId.
        /// </summary>
        public int CompareTo(FormationGroupObject other)
        {
            var groupIdCompare = groupId.CompareTo(other.groupId);
            if (groupIdCompare != 0)
            {
                return groupIdCompare;
            }

            var priorityCompare = priority.CompareTo(other.priority);
            if (priorityCompare != 0)
            {
                return priorityCompare;
            }

            return objectId.CompareTo(other.objectId);
        }

        /// <summary>
        /// Stateless IComparer that delegates to CompareTo.
        /// </summary>
        public struct FormationGroupObjectComparer : IComparer<FormationGroupObject>
        {
            public int Compare(FormationGroupObject x, FormationGroupObject y)
            {
                return x.CompareTo(y);
            }
        }

        /// <summary>
        /// Returns a new, stateless comparer on each access.
        /// </summary>
        public static FormationGroupObjectComparer Comparer => new FormationGroupObjectComparer();
    }
}
