/*
 * Stores spawn points grouped per map side in hand-managed persistent memory. WaveSpawnPointGroups
 * keeps a count and a pointer to an array of WaveSpawnPoints for each of the four sides. Each
 * WaveSpawnPoints keeps a count and a pointer to its own float2 array. Push either opens a new
 * group on a side or appends to that side's last group, and reads go by side and group index. Both
 * arrays grow by reallocating one slot larger and copying, and Dispose on the outer struct frees
 * every level.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using Utility;

namespace Systems
{
    //WaveSpawnPoints have: malloc for itself - Persistent
    //WaveSpawnPointGroups have: malloc(Persistent) for groups by side and each groups have malloc(Persistent) for contain Points.
    public struct WaveSpawnPointGroups
    {
        /// <summary>
        /// Element count of the matching side's group array; a side with count 0 holds a null
        /// pointer.
        /// </summary>
        private int _topGroupsCount;
        private int _rightGroupsCount;
        private int _bottomGroupsCount;
        private int _leftGroupsCount;

        /// <summary>
        /// The attribute allows these raw pointers to live in structs that are passed into jobs.
        /// </summary>
        [NativeDisableUnsafePtrRestriction]
        private unsafe WaveSpawnPoints* _topGroups;
        [NativeDisableUnsafePtrRestriction]
        private unsafe WaveSpawnPoints* _rightGroups;
        [NativeDisableUnsafePtrRestriction]
        private unsafe WaveSpawnPoints* _bottomGroups;
        [NativeDisableUnsafePtrRestriction]
        private unsafe WaveSpawnPoints* _leftGroups;

        /// <summary>
        /// Counts are zeroed and pointers nulled after freeing, so IsCreated turns false and a
        /// second Dispose finds nothing to free.
        /// </summary>
        public unsafe void Dispose()
        {
            DisposeGroup(_topGroups, _topGroupsCount);
            DisposeGroup(_rightGroups, _rightGroupsCount);
            DisposeGroup(_bottomGroups, _bottomGroupsCount);
            DisposeGroup(_leftGroups, _leftGroupsCount);

            _topGroupsCount = 0;
            _rightGroupsCount = 0;
            _bottomGroupsCount = 0;
            _leftGroupsCount = 0;

            _topGroups = null;
            _rightGroups = null;
            _bottomGroups = null;
            _leftGroups = null;
        }

        /// <summary>
        /// True while at least one side holds a group; false on a default struct or after Dispose.
        /// </summary>
        public bool IsCreated 
        { 
            get 
            {
                unsafe
                {
                    return _topGroups != null || _rightGroups != null || _bottomGroups != null || _leftGroups != null;
                }
            }
        }

        /// <summary>
        /// Only the four listed orientations store a point; any other value is ignored without
        /// error.
        /// </summary>
        public unsafe void Push(Utility.EnumsStorage.OrientationType side, float2 point, bool newGroup = false)
        {
            switch(side)
            {
                case Utility.EnumsStorage.OrientationType.Top:
                    PushToGroup(ref _topGroups, ref _topGroupsCount, newGroup, point);
                    break;
                case Utility.EnumsStorage.OrientationType.Right:
                    PushToGroup(ref _rightGroups, ref _rightGroupsCount, newGroup, point);
                    break;
                case Utility.EnumsStorage.OrientationType.Bottom:
                    PushToGroup(ref _bottomGroups, ref _bottomGroupsCount, newGroup, point);
                    break;
                case Utility.EnumsStorage.OrientationType.Left:
                    PushToGroup(ref _leftGroups, ref _leftGroupsCount, newGroup, point);
                    break;
            }
        }

        /// <summary>
        /// WaveSide reaches the same storage that Push fills by OrientationType: North is top, East
        /// is right, South is bottom and West is left.
        /// </summary>
        public int GetGroupsCountForSide(ScriptableObjectDefinitions.WaveSide side)
        {
            switch (side)
            {
                case ScriptableObjectDefinitions.WaveSide.North:
                    return _topGroupsCount;
                case ScriptableObjectDefinitions.WaveSide.East:
                    return _rightGroupsCount;
                case ScriptableObjectDefinitions.WaveSide.South:
                    return _bottomGroupsCount;
                case ScriptableObjectDefinitions.WaveSide.West:
                    return _leftGroupsCount;

                default: throw new ArgumentOutOfRangeException($"Not implemented side - {side}! (GetGroupsForSide)");
            }
        }

        /// <summary>
        /// Returns the group by value; the copy shares the points buffer, so it is valid only until
        /// the groups are disposed.
        /// </summary>
        public unsafe WaveSpawnPoints GetGroupForSide(ScriptableObjectDefinitions.WaveSide side, int groupIndex)
        {
            switch (side)
            {
                case ScriptableObjectDefinitions.WaveSide.North:
                    return GetGroupForSideInternal(groupIndex, _topGroupsCount, _topGroups);
                case ScriptableObjectDefinitions.WaveSide.East:
                    return GetGroupForSideInternal(groupIndex, _rightGroupsCount, _rightGroups);
                case ScriptableObjectDefinitions.WaveSide.South:
                    return GetGroupForSideInternal(groupIndex, _bottomGroupsCount, _bottomGroups);
                case ScriptableObjectDefinitions.WaveSide.West:
                    return GetGroupForSideInternal(groupIndex, _leftGroupsCount, _leftGroups);

                default: throw new ArgumentOutOfRangeException($"Not implemented side - {side}! (GetGroupsForSide)");
            }
        }

        private unsafe void PushToGroup(ref WaveSpawnPoints* targetGroupsPointer, ref int groupsCount, bool newGroup, float2 point)
        {
            // A new group grows the side array by one: with 2 groups a 3-slot array is allocated,
            // the 2 old elements are copied, the old array is freed, and the new group holding its
            // first point is written to index 2.
            if (newGroup)
            {
                //AddToBuffer Incorrect because we need push new and not replace old pointer!
                var targetBufferPointer = (void*)targetGroupsPointer;
                var prevBufferSize = UnsafeUtility.SizeOf<WaveSpawnPoints>() * groupsCount;

                groupsCount++;
                targetGroupsPointer = (WaveSpawnPoints*)UnsafeUtility.MallocTracked(
                    UnsafeUtility.SizeOf<WaveSpawnPoints>() * groupsCount, UnsafeUtility.AlignOf<WaveSpawnPoints>(), Allocator.Persistent, 0);

                // For a side's first group the old pointer is null, so there is nothing to copy or
                // free.
                if(targetBufferPointer != null)
                {
                    UnsafeUtility.MemCpy(targetGroupsPointer, targetBufferPointer, prevBufferSize);
                    UnsafeUtility.FreeTracked(targetBufferPointer, Allocator.Persistent);
                }

                var empty = new WaveSpawnPoints();
                empty.Push(point);
                UnsafeUtility.WriteArrayElement<WaveSpawnPoints>(targetGroupsPointer, groupsCount - 1, empty);
            }
            else
            {
                // Without newGroup the point goes to the side's last group, so that side must
                // already hold a group. The element is taken by reference so the grown count and
                // buffer are written back into the array; a by-value copy would leave the stored
                // group stale.
                UnsafeUtility.ArrayElementAsRef<WaveSpawnPoints>(targetGroupsPointer, groupsCount - 1).Push(point);
            }
        }

        private unsafe WaveSpawnPoints GetGroupForSideInternal(int groupIndex, int groupsCount, WaveSpawnPoints* groups)
        {
            return UnsafeUtility.ReadArrayElement<WaveSpawnPoints>(groups, groupIndex);
        }

        /// <summary>
        /// Each group's points buffer is freed before the array that holds the groups, because the
        /// buffers are reachable only through that array.
        /// </summary>
        private unsafe void DisposeGroup(WaveSpawnPoints* targetGroups, int groupCount)
        {
            for (var i = 0; i < groupCount; i++)
            {
                UnsafeUtility.FreeTracked(UnsafeUtility.ReadArrayElement<WaveSpawnPoints>(targetGroups, i).GetUnsafeBufferReadOnly, Allocator.Persistent);
            }

            if (targetGroups != null)
            {
                UnsafeUtility.FreeTracked(targetGroups, Allocator.Persistent);
            }
        }
    }

    /// <summary>
    /// Growable list of points kept as a count and a persistent buffer; a default instance has
    /// count 0 and a null buffer.
    /// </summary>
    public struct WaveSpawnPoints
    {
        private int _pointsBufferCount;
        [NativeDisableUnsafePtrRestriction]
        private unsafe float2* _pointsBuffer;

        /// <summary>
        /// Raw pointer to the points; DisposeGroup frees the buffer through this getter.
        /// </summary>
        public unsafe float2* GetUnsafeBufferReadOnly => _pointsBuffer;
        public int PointsCount => _pointsBufferCount;
        /// <summary>
        /// Reads without bounds checks; valid indices run from 0 to PointsCount - 1.
        /// </summary>
        public unsafe float2 this[int index] => UnsafeUtility.ReadArrayElement<float2>(_pointsBuffer, index);

        /// <summary>
        /// Each push reallocates exactly one slot larger: with 3 points a 4-element, 32-byte buffer
        /// is allocated, the previous 24 bytes are copied, the old buffer is freed, and the new
        /// point is stored at index 3.
        /// </summary>
        public unsafe void Push(float2 point)
        {
            void* targetBufferPointer = _pointsBuffer;
            var prevBufferSize = UnsafeUtility.SizeOf<float2>() * _pointsBufferCount;

            _pointsBufferCount++;
            _pointsBuffer = (float2*)UnsafeUtility.MallocTracked(UnsafeUtility.SizeOf<float2>() * _pointsBufferCount,
                UnsafeUtility.AlignOf<float2>(), Allocator.Persistent, 0);

            if(targetBufferPointer != null)
            {
                UnsafeUtility.MemCpy(_pointsBuffer, targetBufferPointer, prevBufferSize);
                UnsafeUtility.FreeTracked(targetBufferPointer, Allocator.Persistent);
            }

            UnsafeUtility.WriteArrayElement(_pointsBuffer, _pointsBufferCount - 1, point);
        }
    }
}
