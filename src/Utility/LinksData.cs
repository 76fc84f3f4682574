/*
 * LinksData is an internal unsafe header of a link count, a maximum count and an untyped buffer
 * pointer. UnitFormationLink places one unit entity in a formation by priority, line and position.
 */
using System;
using Unity.Mathematics;

namespace Utility
{
    [Attributes.ExcludeFromDocs]
    internal unsafe struct LinksData
    {
        internal int linksCount;
        internal int linksCountMax;
        internal void* buffer;
    }

     [Serializable]
    public struct UnitFormationLink
    {
        public Unity.Entities.Entity e;
        public int priority;
        public int line;
        public int position;
    }
}
