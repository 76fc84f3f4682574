/*
 * Bundles the three persistent native containers of a region-level A* search: a cache keyed by
 * RegionsPair, a closed set keyed by int, and a heap used as the open set. GetSearchSet allocates
 * all three with Allocator.Persistent, so the instance must later be released with SafeDispose.
 * The properties and the clear methods throw NullReferenceException when their container is not
 * created. ClearOpenCloseSet resets only the per-search sets and keeps the cache across searches;
 * ClearCache empties the cache alone.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using Utility.NativeContainers;
using Hash128 = Unity.Entities.Hash128;

namespace Utility
{
    public struct AStarSearchSetUtility
    {
        /// <summary>
        /// Maps a RegionsPair to an int; it survives ClearOpenCloseSet and is emptied only by
        /// ClearCache or released by SafeDispose.
        /// </summary>
        private NativeParallelHashMap<RegionsPair, int> _processedPathCache;
        private NativeParallelHashMap<int, AStarTopLevelNode> _closedSet;
        private NativeHeap<AStarTopLevelNode> _openSet;

        public NativeParallelHashMap<RegionsPair, int> ProcessedPathCache
        {
            get
            {
                if (_processedPathCache.IsCreated == false)
                {
                    throw new NullReferenceException("Search set not initialized or already disposed!");
                }

                return _processedPathCache;
            }
        }

        public NativeParallelHashMap<int, AStarTopLevelNode> ClosedSet
        {
            get
            {
                if (_closedSet.IsCreated == false)
                {
                    throw new NullReferenceException("Search set not initialized or already disposed!");
                }

                return _closedSet;
            }
        }

        public NativeHeap<AStarTopLevelNode> OpenSet
        {
            get
            {
                if (_openSet.IsCreated == false)
                {
                    throw new NullReferenceException("Search set not initialized or already disposed!");
                }

                return _openSet;
            }
        }

        /// <summary>
        /// Only the closed set's IsCreated is checked; the open set is cleared right after it on
        /// the same assumption.
        /// </summary>
        public void ClearOpenCloseSet()
        {
            if (_closedSet.IsCreated == false)
            {
                throw new NullReferenceException("Search set not initialized or already disposed!");
            }

            _closedSet.Clear();
            _openSet.Clear();
        }

        public void ClearCache()
        {
            if (_processedPathCache.IsCreated == false)
            {
                throw new NullReferenceException("Search set not initialized or already disposed!");
            }

            _processedPathCache.Clear();
        }

        /// <summary>
        /// Uses the cache's IsCreated as the flag for all three containers, so a default or already
        /// disposed instance returns without touching the others.
        /// </summary>
        public void SafeDispose()
        {
            if (_processedPathCache.IsCreated == false)
            {
                return;
            }
            
            _processedPathCache.Dispose();
            _closedSet.Dispose();
            _openSet.Dispose();
        }

        /// <summary>
        /// Each container starts with capacity 15 and grows as entries are added.
        /// </summary>
        public static AStarSearchSetUtility GetSearchSet()
        {
            return new AStarSearchSetUtility
            {
                _processedPathCache = new NativeParallelHashMap<RegionsPair, int>(15, Allocator.Persistent),
                _openSet = new NativeHeap<AStarTopLevelNode>(15, Allocator.Persistent),
                _closedSet = new NativeParallelHashMap<int, AStarTopLevelNode>(15, Allocator.Persistent)
            };
        }
    }
}
