/*
 * Collects add and remove requests per uniform index from parallel code into two pools of markup
 * blocks, one for adds and one for removes. Each uniform index has its own int in _atomicAddLocks
 * or _atomicRemoveLocks. An atomic increment on that int gives each writer a distinct slot in that
 * uniform's block. PrepareBuffer and CleanupBuffer schedule the pool managers' playback jobs for
 * both pools side by side and return one combined handle.
 */
using System.Threading;
using Unity.Collections;
using Unity.Jobs;
using Utility.NativeContainers.MemoryManagement;

namespace Utility.NativeContainers.UniformContainers
{
    public struct UnsafeUniformBuffer
    {
        private Allocator _allocator;
        
        private UnsafeMarkupPoolManager _addPoolManager;
        private UnsafeMarkupPoolManager _removePoolManager;
        
        /// <summary>
        /// Per uniform, these count the slots already taken. They start at 0 through
        /// CreateCleanInternal.
        /// </summary>
        private UnsafeBlockWrapper<int> _atomicAddLocks;
        private UnsafeBlockWrapper<int> _atomicRemoveLocks;
        

        
        public static UnsafeUniformBuffer Create(int length, Allocator allocator)
        {
            return new UnsafeUniformBuffer
            {
                _allocator = allocator,
                
                _addPoolManager = UnsafeMarkupPoolManager.Create(length, allocator),
                _removePoolManager = UnsafeMarkupPoolManager.Create(length, allocator),
                
                _atomicAddLocks = UnsafeBlockWrapper<int>.CreateCleanInternal(length, allocator),
                _atomicRemoveLocks = UnsafeBlockWrapper<int>.CreateCleanInternal(length, allocator)
            };
        }

        /// <summary>
        /// The lock blocks are freed with the allocator given to Create.
        /// </summary>
        public static void Destroy(ref UnsafeUniformBuffer buffer)
        {
            UnsafeMarkupPoolManager.Destroy(ref buffer._addPoolManager);
            UnsafeMarkupPoolManager.Destroy(ref buffer._removePoolManager);
            
            UnsafeBlockWrapper<int>.Destroy(ref buffer._atomicAddLocks, buffer._allocator);
            UnsafeBlockWrapper<int>.Destroy(ref buffer._atomicRemoveLocks, buffer._allocator);
        }

        /// <summary>
        /// This does not reset the slot counters. Only AtomicAddResize and AtomicRemoveResize set
        /// them back to 0.
        /// </summary>
        public void ClearRequests()
        {
            _addPoolManager.ClearRequests();
            _removePoolManager.ClearRequests();
        }
        

        /// <summary>
        /// Interlocked.Increment returns the new value, so subtracting 1 gives a zero-based slot.
        /// For example, three concurrent calls for uniform 2 get slots 0, 1 and 2 in some order.
        /// The slot is not checked against the block's size here.
        /// </summary>
        public void AtomicAdd(int uniformIndex, int itemIndex)  
        { 
            var atomicIndex = Interlocked.Increment(ref _atomicAddLocks.ReadRef(uniformIndex)) - 1;   
            _addPoolManager.GetMarkupBlock(uniformIndex).Write(atomicIndex, itemIndex);
        }
        
        /// <summary>
        /// Works the same way for removals, but stores the internal index passed in.
        /// </summary>
        public void AtomicRemove(int uniformIndex, int internalIndex) 
        { 
            var atomicIndex = Interlocked.Increment(ref _atomicRemoveLocks.ReadRef(uniformIndex)) - 1;  
            _removePoolManager.GetMarkupBlock(uniformIndex).Write(atomicIndex, internalIndex);
        }

        /// <summary>
        /// Resets the uniform's slot counter before resizing, so the next AtomicAdd calls fill from
        /// slot 0. This write is not atomic, so it must not overlap AtomicAdd calls on the same
        /// uniform.
        /// </summary>
        public void AtomicAddResize(int uniformIndex, int count)
        {
            _atomicAddLocks.Write(uniformIndex, 0);
            _addPoolManager.AtomicResizeBlock(uniformIndex, count);
        }

        /// <summary>
        /// Mirrors AtomicAddResize for the remove pool and its counters.
        /// </summary>
        public void AtomicRemoveResize(int uniformIndex, int count)
        {
            _atomicRemoveLocks.Write(uniformIndex, 0);
            _removePoolManager.AtomicResizeBlock(uniformIndex, count);
        }
        
        public UnsafeMarkupWrapper<int> GetAddBlock(int uniformIndex) => _addPoolManager.GetMarkupBlock(uniformIndex);
        public UnsafeMarkupWrapper<int> GetRemoveBlock(int uniformIndex) => _removePoolManager.GetMarkupBlock(uniformIndex);

        
        /// <summary>
        /// Both chains depend only on jobHandle, so add and remove playback can run in parallel.
        /// Within each chain, PlaybackExceedResize waits for PlaybackPoolChanges.
        /// </summary>
        public JobHandle PrepareBuffer(JobHandle jobHandle)
        {
            var playbackAddHandle = _addPoolManager.PlaybackPoolChanges(jobHandle);
            playbackAddHandle = _addPoolManager.PlaybackExceedResize(playbackAddHandle);
            
            var playbackRemoveHandle = _removePoolManager.PlaybackPoolChanges(jobHandle);
            playbackRemoveHandle = _removePoolManager.PlaybackExceedResize(playbackRemoveHandle);
            
            return JobHandle.CombineDependencies(playbackAddHandle, playbackRemoveHandle);
        }

        /// <summary>
        /// The reduce-resize jobs of the two pools both depend only on jobHandle and run side by
        /// side.
        /// </summary>
        public JobHandle CleanupBuffer(JobHandle jobHandle)
        {
            var cleanAddHandle = _addPoolManager.PlaybackReduceResize(jobHandle);
            var cleanRemoveHandle = _removePoolManager.PlaybackReduceResize(jobHandle);
            
            return JobHandle.CombineDependencies(cleanAddHandle, cleanRemoveHandle);
        }
        
    }
    
}
