/*
 * Keeps a lookup from each cell of a UniformSpace to the item index covering it, plus each item's
 * int4 bound stored by item index. Add stores an item's bound and writes its index into every cell
 * the bound iterator yields inside the space. Remove reads that stored bound back and resets the
 * same cells to -1, so the bound read by Remove is the one Add wrote. Both tables are filled with
 * 0xff bytes at creation and on Clear, which makes every int -1, the value meaning no item.
 * Lookups then read the cell table by index or by position.
 */
using System;
using Attributes;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using Utility.NativeContainers.MemoryManagement;
using Utility.Uniform;

namespace Utility.NativeContainers.UniformContainers
{
    [NativeContainer]
    public struct NativeUniformBoundLayout : IDisposable
    {
        private Allocator _allocator;
        
        /// <summary>
        /// Number of cells in the space; it sizes the cell table and is the upper limit that
        /// IsValid checks.
        /// </summary>
        private int m_UniformLenght;
        private UniformSpace m_Space;

        /// <summary>
        /// One int per cell holding the covering item's index, or -1 when the cell is empty.
        /// </summary>
        private UnsafeBlockWrapper<int> _uniformToItemMap;
        
        /// <summary>
        /// Holds only the item capacity, which Capacity returns and Resize updates.
        /// </summary>
        private UnsafeDataWrapper<int> _unsafeData;

        /// <summary>
        /// One bound per item index; all four components are -1 while the item is unset.
        /// </summary>
        private UnsafeBlockWrapper<int4> _itemBound;

        

        public bool IsCreated
        {
            get { return _uniformToItemMap.IsCreated || _unsafeData.IsCreated || _itemBound.IsCreated; }
        }

        public UniformSpace Space
        {
            get { return m_Space; }
        }
        
        public int Capacity
        {
            get { return _unsafeData.Data; }
        }
        
        public int this[int uniformIndex]
        {
            get { return InternalGet(uniformIndex); }
        }

        public int this[int2 uniformPosition]
        {
            get { return InternalGet(uniformPosition); }
        }

        public NativeUniformBoundLayout(int capacity, UniformSpace space, Allocator allocator)
        {
            m_UniformLenght = space.Length;
            _allocator = allocator;
            m_Space = space;
            
            _unsafeData = UnsafeDataWrapper<int>.Create(capacity, allocator);
            _itemBound = UnsafeBlockWrapper<int4>.CreateInternal(capacity, allocator);
            
            _uniformToItemMap = UnsafeBlockWrapper<int>.CreateInternal(m_UniformLenght, allocator);
            
            // Filling with 0xff bytes sets each int to -1, so InternalHas, which tests for 0 or
            // more, sees every cell as empty.
            _uniformToItemMap.MemSet(0xff);
            _itemBound.MemSet(0xff);
        }

        [ExcludeFromDocs]
        public void Dispose()
        {
            UnsafeBlockWrapper<int>.Destroy(ref _uniformToItemMap, _allocator);
            UnsafeBlockWrapper<int4>.Destroy(ref _itemBound, _allocator);
            UnsafeDataWrapper<int>.Destroy(ref _unsafeData, _allocator);

            m_UniformLenght = 0;
            _allocator = Allocator.Invalid;
            m_Space = default;
            _allocator = Allocator.None;
        }

        /// <summary>
        ///     Clears all the uniforms and bounds
        /// </summary>
        public void Clear()
        {
            _uniformToItemMap.MemSet(0xff);
            _itemBound.MemSet(0xff);
        }
        
        /// <summary>
        /// Room for capacity items. Kept bounds stay; the new items start unset (all -1).
        /// </summary>
        public void Resize(int capacity)
        {
            // Only the bound table follows the item capacity; the cell table is sized by the space
            // and keeps its length.
            _itemBound.Resize(capacity, 0xff, _allocator);
            _unsafeData.Data = capacity;
        }

        public void Add(int itemIndex, int4 uniformBound)
        {
            // A cell covered by two items ends up holding whichever item was added last.
            _itemBound.Write(itemIndex, uniformBound);
            
            UniformSpaceIterator boundIterator = new UniformSpaceIterator(uniformBound);
            
            while (boundIterator.Next(out int2 itemUniformPosition))
            {
                // Positions of the bound that fall outside the space are skipped, so a bound may
                // reach past the space's edges.
                if (m_Space.IsInSpace(itemUniformPosition))
                {
                    int uniformIndex = m_Space.LocalToIndex(itemUniformPosition);
                    _uniformToItemMap.Write(uniformIndex, itemIndex);
                }
            }
        }

        public void Remove(int itemIndex)
        {
            int4 bound = _itemBound.Read(itemIndex);
            // A bound whose components are all negative, such as the -1 fill, was never added, so
            // there are no cells to reset.
            if (math.all(bound < 0))
                return;

            UniformSpaceIterator boundIterator = new UniformSpaceIterator(bound);

            while (boundIterator.Next(out int2 itemUniformPosition))
            {
                if (m_Space.IsInSpace(itemUniformPosition))
                {
                    int uniformIndex = m_Space.LocalToIndex(itemUniformPosition);
                    _uniformToItemMap.Write(uniformIndex, -1);
                }
            }
        }

        public bool Has(int uniformIndex)
        {
            // The range check runs first, so an index outside 0 to length-1 returns false without
            // reading the table.
            return IsValid(uniformIndex) && InternalHas(uniformIndex);
        }
        
        public bool Has(int2 uniformPosition)
        {
            // Positions outside the space return false before LocalToIndex is called.
            return m_Space.IsInSpace(uniformPosition) && InternalHas(m_Space.LocalToIndex(uniformPosition));
        }

        public int4 GetBound(int itemIndex)
        {
            return _itemBound.Read(itemIndex);
        }

        private int InternalGet(int uniformIndex)
        {
            return _uniformToItemMap.Read(uniformIndex);
        }
        
        private int InternalGet(int2 uniformPosition)
        {
            // Unlike Has, no IsInSpace check is made before the position is converted and read.
            int uniformIndex = m_Space.LocalToIndex(uniformPosition);
            return _uniformToItemMap.Read(uniformIndex);
        }
        
        private bool IsValid(int uniformIndex)
        {
            return uniformIndex >= 0 && uniformIndex < m_UniformLenght;
        }
        
        private bool InternalHas(int uniformIndex)
        {
            // Any index of 0 or more counts as present, so item 0 is found and only -1 means
            // empty.
            return _uniformToItemMap.Read(uniformIndex) >= 0;
        }
    }
}
