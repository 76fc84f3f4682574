/*
 * A rectangular region of a map, given by an id, the area it belongs to and inclusive cell bounds.
 * It also owns a growable list of int link hashes in Persistent unmanaged memory. The list header
 * is allocated lazily on the first AddLink, grows four slots at a time, and drops entries by
 * moving the last one into the removed slot, so link order is not kept. Copies made after the
 * first AddLink share one list, but a copy made before it keeps a null pointer. Dispose must run
 * once to free both blocks.
 */
using System;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;

namespace Utility
{
    /// <summary>
    /// Represents smaller chunk than area.
    /// Contains pathfinding information for current chunk.
    /// </summary>
    public struct Region : IEquatable<Region>, IDisposable
    {
        #region DATA

        public int regionId;
        public int areaId;

        /// <summary>
        /// Bounds are inclusive. Min (0,0) and max (9,4) give width 10, height 5 and 50 cells.
        /// </summary>
        public int2 minBounds;
        public int2 maxBounds;

        #endregion
        
        #region PROPERTIES

        [Unity.Collections.LowLevel.Unsafe.NativeDisableUnsafePtrRestrictionAttribute]
        private unsafe LinksData* _links;

        /// <summary>
        /// Returns 0 when no link was ever added or after Dispose, rather than throwing.
        /// </summary>
        public unsafe int LinksCount
        {
            get
            {
                if (_links == null)
                {
                    return 0;
                }

                return _links->linksCount;
            }
        }

        public int RegionWidth => maxBounds.x - minBounds.x + 1;
        public int RegionHeight => maxBounds.y - minBounds.y + 1;
        public int MaxCellsCount => (maxBounds.x - minBounds.x + 1) * (maxBounds.y - minBounds.y + 1);

        #endregion
        
        #region METHODS

        public unsafe bool HasLinks()
        {
            return _links != null && _links->buffer != null && _links->linksCount > 0;
        }

        /// <summary>
        /// Linear scan over the stored hashes; false when the list is absent or empty.
        /// </summary>
        public unsafe bool HasLink(int linkHash)
        {
            if (_links == null || _links->buffer == null || _links->linksCount == 0)
            {
                return false;
            }

            for (int i = 0; i < _links->linksCount; i++)
            {
                if (UnsafeUtility.ReadArrayElement<int>(_links->buffer, i) == linkHash)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Indexes follow storage order, which RemoveLink can change, so an index stays valid only
        /// until the next removal.
        /// </summary>
        public unsafe int GetLink(int index)
        {
            if (_links == null || _links->buffer == null || _links->linksCount == 0)
            {
                throw new IndexOutOfRangeException("There is no links for region");
            }

            if (index < 0 || index >= _links->linksCount)
            {
                throw new IndexOutOfRangeException("Index should be greater than 0 and less that links count");
            }

            return UnsafeUtility.ReadArrayElement<int>(_links->buffer, index);
        }

        public unsafe void AddLink(int linkHash)
        {
            // First link: allocate the header with no buffer, so the growth step below creates the
            // first four slots.
            if (_links == null)
            {
                _links = (LinksData*)UnsafeUtility.MallocTracked(
                    UnsafeUtility.SizeOf<LinksData>(), UnsafeUtility.AlignOf<LinksData>(), Allocator.Persistent, 0);
                _links->linksCountMax = 0;
                _links->linksCount = 0;
                _links->buffer = null;
            }

            if (_links->buffer != null)
            {
                for (int i = 0; i < _links->linksCount; i++)
                {
                    if (UnsafeUtility.ReadArrayElement<int>(_links->buffer, i) == linkHash)
                    {
                        // Duplicate hashes are rejected, so each hash appears at most once in a
                        // region.
                        throw new InvalidOperationException($"Region {regionId} already have link {linkHash}!");
                    }
                }   
            }

            // Grows only when full, so capacity goes 4, 8, 12 and so on. The new block is cleared
            // and the old entries are copied over before the old block is freed.
            if (_links->linksCountMax == _links->linksCount)
            {
                _links->linksCountMax += 4;

                void* prevPtr = _links->buffer;
                int size = UnsafeUtility.SizeOf<int>() * _links->linksCountMax;

                _links->buffer = UnsafeUtility.MallocTracked(size, UnsafeUtility.AlignOf<int>(), Allocator.Persistent, 0);
                UnsafeUtility.MemClear(_links->buffer, size);
                
                if (prevPtr != null)
                {
                    for (int i = 0; i < _links->linksCount; i++)
                    {
                        UnsafeUtility.WriteArrayElement(_links->buffer, i,
                                UnsafeUtility.ReadArrayElement<int>(prevPtr, i));       
                    }
                    UnsafeUtility.FreeTracked(prevPtr, Allocator.Persistent);
                }
            }

            // Appends at the current count, so existing indexes keep their positions.
            UnsafeUtility.WriteArrayElement(_links->buffer, _links->linksCount, linkHash);
            _links->linksCount++;
        }

        public unsafe void RemoveLink(int linkHash)
        {
            // An empty list throws, but a hash that is not found is silently ignored.
            if (_links == null || _links->linksCount == 0)
            {
                throw new IndexOutOfRangeException("There is no links for region");
            }
            
            for (int i = 0; i < _links->linksCount; i++)
            {
                if (UnsafeUtility.ReadArrayElement<int>(_links->buffer, i) == linkHash)
                {
                    // Fills the gap with the last entry unless the match is already last. Removing
                    // a from [a, b, c] leaves [c, b]. Capacity never shrinks.
                    if (i < _links->linksCount && i != _links->linksCount - 1 && _links->linksCount > 1)
                    {
                        int lastLink = UnsafeUtility.ReadArrayElement<int>(_links->buffer, _links->linksCount - 1);
                        UnsafeUtility.WriteArrayElement(_links->buffer, i, lastLink);
                    }
                    
                    _links->linksCount--;
                    return;
                }
            }
        }

        #endregion

        #region INTERFACES
        
        [Attributes.ExcludeFromDocs]
        public bool Equals(Region other)
        {
            // Only regionId is compared; bounds and links are ignored.
            return regionId == other.regionId;
        }

        [Attributes.ExcludeFromDocs]
        public override int GetHashCode()
        {
            return regionId;
        }

        [Attributes.ExcludeFromDocs]
        public unsafe void Dispose()
        {
            // Frees the buffer and then the header, both with Persistent to match AddLink. The
            // nulled pointer makes a second call on this same value do nothing.
            if (_links != null)
            {
                if (_links->buffer != null)
                {
                    UnsafeUtility.FreeTracked(_links->buffer, Allocator.Persistent);
                    _links->buffer = null;
                }
                
                UnsafeUtility.FreeTracked(_links, Allocator.Persistent);
                _links = null;
            }
        }
        
        #endregion
    }
}
