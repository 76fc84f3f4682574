/*
 * Training record kept in a system-state dynamic buffer, so elements outlive a destroyed entity
 * until a system removes the buffer. Each element may own a ghost entity list allocated with the
 * Persistent allocator, which only Dispose frees.
 */
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;

namespace Components.RawComponents
{
    [System.Serializable]
    public struct UnitTrainingProcess : ISystemStateBufferElementData
    {
        public int UnitId;
        public Entity CitizenEntity;
        public float TimeToTrainingEnd;
        public float FullTime;
        UnsafeList<Entity> _possibleGhosts;

        public void Dispose()
        {
            // Returns early when no list was created, so elements without ghosts can be disposed
            // too.
            if(!_possibleGhosts.IsCreated)
                return;
            _possibleGhosts.Dispose();
        }

        /// <summary>
        /// Both properties report empty when the list was never created, so callers need not check
        /// IsCreated.
        /// </summary>
        public bool HasGhosts => _possibleGhosts.IsCreated && _possibleGhosts.Length > 0; 
        public int GhostsLength => _possibleGhosts.IsCreated ? _possibleGhosts.Length : 0;
        ///<summary>
        ///Adding ghost to component.
        ///</summary>
        ///<param name="e"> Entity you want to add to Ghosts list.</param>
        public void AddGhost(Entity e)
        {
            // Created on first use with room for 3; on a copy read from a buffer, store the
            // element back, or the new list is lost while its memory stays allocated.
            if (!_possibleGhosts.IsCreated)
            {
                _possibleGhosts = new UnsafeList<Entity>(3, Unity.Collections.Allocator.Persistent);
            }
            _possibleGhosts.Add(e);
        }

        ///<summary>
        ///This method take Entity from ghosts list by index.
        ///</summary>
        ///<param name="idx"> Index of needed entity.</param>
        public Entity GetGhost(int idx)
        {
            
            // Throws NullReferenceException if no ghost was ever added, and ArgumentException for
            // an idx at or past the length; e.g. with 2 ghosts, idx 2 throws.
            if (!_possibleGhosts.IsCreated)
                throw new System.NullReferenceException("Trying to get possible ghost when ghosts list not created!");
            if(idx >= _possibleGhosts.Length)
                throw new System.ArgumentException("Index out of range!" +
                                                " Should be greater than 0 and less than _possibleGhosts.Length " + _possibleGhosts.Length);
            return _possibleGhosts[idx];
        }
    }
}
