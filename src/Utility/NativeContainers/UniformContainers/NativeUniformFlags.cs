/*
 * Stores a bit mask per cell of a UniformSpace, with TConverter translating enum flags to int bits
 * and back. Add ORs bits in. Remove clears bits only when all of them are set. HasFlag needs every
 * bit and HasAnyFlag needs at least one. A flag that converts to 0 leaves Add and Remove doing
 * nothing and makes both checks return true.
 */
using System;
using Attributes;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Utility.InterfacesStorage;
using Utility.NativeContainers.MemoryManagement;
using Utility.Uniform;

namespace Utility.NativeContainers.UniformContainers
{
    [NativeContainer]
    public struct NativeUniformFlags<T, TConverter> : IDisposable where T : struct, Enum where TConverter : struct, IFlagConverter<T> 
    {
        private Allocator _allocator;
        private UniformSpace _space;

        private TConverter _converter;
        
        /// <summary>
        /// One int mask per cell, created with CreateCleanInternal and sized to the space's length.
        /// </summary>
        private UnsafeBlockWrapper<int> _flagBuffer;

        public bool IsCreated { get { return _flagBuffer.IsCreated; } }
        
        public NativeUniformFlags(UniformSpace space, Allocator allocator)
        {
            _space = space;
            _converter = new TConverter();
            
            _allocator = allocator;
            _flagBuffer = UnsafeBlockWrapper<int>.CreateCleanInternal(_space.Length, allocator);
        }

        public void Dispose()
        {
            // The allocator is None or lower for a default instance or one already disposed, so
            // those return without freeing anything.
            if(_allocator <= Allocator.None)
                return;
            
            UnsafeBlockWrapper<int>.Destroy(ref _flagBuffer, _allocator);

            _space = default;
            _allocator = Allocator.None;
        }

        public void Clear()
        {
            _flagBuffer.Clear();
        }

        public T Get(int uniformIndex)
        {
            int flag = _flagBuffer.Read(uniformIndex);
            // The stored mask goes back through the converter, so cells never written return
            // whatever enum value their stored int converts to.
            return _converter.Convert(flag);
        }

        public bool HasAny(int uniformIndex)
        {
            // True when the cell's mask is a positive int, meaning some bit below the top bit is
            // set.
            return _flagBuffer.Read(uniformIndex) > 0;
        }

        public void Add(int uniformIndex, T flag)
        {
            int realFlag = _converter.Convert(flag);
            if(realFlag == 0)
                return;
            
            Add(uniformIndex, realFlag);
        }

        public void Remove(int uniformIndex, T flag)
        {
            int realFlag = _converter.Convert(flag);
            if(realFlag == 0)
                return;

            Remove(uniformIndex, realFlag);
        }

        public bool HasFlag(int uniformIndex, T flag)
        {
            int realFlag = _converter.Convert(flag);
            // An empty flag set is contained in every mask, so it is reported as present.
            if(realFlag == 0)
                return true;
            
            return HasFlag(uniformIndex, realFlag);
        }

        public bool HasAnyFlag(int uniformIndex, T flag)
        {
            int realFlag = _converter.Convert(flag);
            if(realFlag == 0)
                return true;
            
            return HasAnyFlag(uniformIndex, realFlag);
        }

        private void Add(int uniformIndex, int flag)
        {
            _flagBuffer.Write(uniformIndex, _flagBuffer.Read(uniformIndex) | flag);
        }

        private void Remove(int uniformIndex, int flag)
        {
            int currentFlags = _flagBuffer.Read(uniformIndex);
            // Removal is all or nothing: with 0b0101 stored, removing 0b0110 leaves it unchanged,
            // while removing 0b0100 leaves 0b0001.
            if ((currentFlags & flag) != flag)
                return;

            _flagBuffer.Write(uniformIndex, currentFlags & ~flag);
        }

        private bool HasFlag(int uniformIndex, int flag)
        {
            // Every requested bit must be set: with 0b0101 stored, 0b0100 gives true and 0b0110
            // gives false.
            return (_flagBuffer.Read(uniformIndex) & flag) == flag;
        }
        
        private bool HasAnyFlag(int uniformIndex, int flag)
        {
            return (_flagBuffer.Read(uniformIndex) & flag) > 0;
        }
    }
}
