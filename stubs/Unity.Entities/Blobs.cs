// Stand-in for Unity.Entities blob assets: BlobBuilder, BlobAssetReference, BlobArray and BlobBuilderArray (one immutable block with relative offsets).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Entities
{
    /// <summary>An array inside a blob: an offset relative to this field, and a length.</summary>
    public unsafe struct BlobArray<T> where T : struct
    {
        internal int m_OffsetPtr;
        internal int m_Length;

        public int Length => m_Length;

        public void* GetUnsafePtr() => (byte*)Unsafe.AsPointer(ref m_OffsetPtr) + m_OffsetPtr;

        public ref T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)m_Length)
                    throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
                return ref Unsafe.AsRef<T>((byte*)GetUnsafePtr() + (long)index * Unsafe.SizeOf<T>());
            }
        }
    }

    /// <summary>An array being filled in a BlobBuilder.</summary>
    public unsafe struct BlobBuilderArray<T> where T : struct
    {
        private readonly byte* m_Data;
        private readonly int m_Length;

        internal BlobBuilderArray(byte* data, int length)
        {
            m_Data = data;
            m_Length = length;
        }

        public int Length => m_Length;

        public ref T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)m_Length)
                    throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
                return ref Unsafe.AsRef<T>(m_Data + (long)index * Unsafe.SizeOf<T>());
            }
        }
    }

    /// <summary>A reference to an immutable blob; copies share the data.</summary>
    public unsafe struct BlobAssetReference<T> : IEquatable<BlobAssetReference<T>> where T : struct
    {
        internal byte* m_Ptr;

        public bool IsCreated => m_Ptr != null;

        public ref T Value
        {
            get
            {
                if (m_Ptr == null)
                    throw new InvalidOperationException("The BlobAssetReference is null.");
                return ref Unsafe.AsRef<T>(m_Ptr);
            }
        }

        public static BlobAssetReference<T> Null => default;

        public void Dispose()
        {
            NativeMemory.AlignedFree(m_Ptr);
            m_Ptr = null;
        }

        public bool Equals(BlobAssetReference<T> other) => m_Ptr == other.m_Ptr;

        public override bool Equals(object obj) => obj is BlobAssetReference<T> other && Equals(other);

        public override int GetHashCode() => ((IntPtr)m_Ptr).GetHashCode();

        public static bool operator ==(BlobAssetReference<T> lhs, BlobAssetReference<T> rhs) => lhs.m_Ptr == rhs.m_Ptr;

        public static bool operator !=(BlobAssetReference<T> lhs, BlobAssetReference<T> rhs) => lhs.m_Ptr != rhs.m_Ptr;
    }

    /// <summary>Builds a blob from separately allocated pieces; CreateBlobAssetReference lays them out in one block.</summary>
    public unsafe struct BlobBuilder : IDisposable
    {
        private sealed class State
        {
            public readonly List<(IntPtr Pointer, int Size)> Blocks = new List<(IntPtr, int)>();
            public readonly List<(int FieldBlock, int FieldOffset, int TargetBlock)> Patches = new List<(int, int, int)>();
        }

        private State m_State;

        /// <summary>
        /// This stub ignores both allocator and chunkSize: every ConstructRoot and Allocate gets
        /// its own aligned native block, while Unity's builder takes its pieces from chunks of
        /// chunkSize bytes in the given allocator.
        /// </summary>
        public BlobBuilder(Allocator allocator, int chunkSize = 65536)
        {
            m_State = new State();
        }

        private int AllocateBlock(int size)
        {
            var pointer = (IntPtr)NativeMemory.AlignedAlloc((nuint)Math.Max(1, size), 16);
            new Span<byte>((void*)pointer, size).Clear();
            m_State.Blocks.Add((pointer, size));
            return m_State.Blocks.Count - 1;
        }

        public ref T ConstructRoot<T>() where T : struct
        {
            if (m_State.Blocks.Count > 0)
                throw new InvalidOperationException("ConstructRoot can only be called once, before any Allocate");
            var block = AllocateBlock(Unsafe.SizeOf<T>());
            return ref Unsafe.AsRef<T>((void*)m_State.Blocks[block].Pointer);
        }

        public BlobBuilderArray<T> Allocate<T>(ref BlobArray<T> ptr, int length) where T : struct
        {
            var field = (byte*)Unsafe.AsPointer(ref ptr);
            var fieldBlock = -1;
            for (var i = 0; i < m_State.Blocks.Count; i++)
            {
                var (pointer, size) = m_State.Blocks[i];
                if (field >= (byte*)pointer && field < (byte*)pointer + size)
                    fieldBlock = i;
            }

            if (fieldBlock < 0)
                throw new InvalidOperationException("The BlobArray passed to Allocate must be inside the blob being built");
            var target = AllocateBlock(length * Unsafe.SizeOf<T>());
            ptr.m_Length = length;
            m_State.Patches.Add((fieldBlock, (int)(field - (byte*)m_State.Blocks[fieldBlock].Pointer), target));
            return new BlobBuilderArray<T>((byte*)m_State.Blocks[target].Pointer, length);
        }

        /// <summary>
        /// This stub ignores the allocator argument: the finished blob always comes from the
        /// aligned native heap, and BlobAssetReference.Dispose frees it with AlignedFree.
        /// </summary>
        public BlobAssetReference<T> CreateBlobAssetReference<T>(Allocator allocator) where T : struct
        {
            var blocks = m_State.Blocks;
            var positions = new int[blocks.Count];
            var total = 0;
            for (var i = 0; i < blocks.Count; i++)
            {
                positions[i] = total;
                total += (blocks[i].Size + 15) & ~15;
            }

            var data = (byte*)NativeMemory.AlignedAlloc((nuint)Math.Max(16, total), 16);
            new Span<byte>(data, total).Clear();
            for (var i = 0; i < blocks.Count; i++)
                Buffer.MemoryCopy((void*)blocks[i].Pointer, data + positions[i], blocks[i].Size, blocks[i].Size);
            foreach (var (fieldBlock, fieldOffset, targetBlock) in m_State.Patches)
            {
                var field = positions[fieldBlock] + fieldOffset;
                *(int*)(data + field) = positions[targetBlock] - field;
            }

            return new BlobAssetReference<T> { m_Ptr = data };
        }

        public void Dispose()
        {
            if (m_State == null)
                return;
            foreach (var (pointer, _) in m_State.Blocks)
                NativeMemory.AlignedFree((void*)pointer);
            m_State.Blocks.Clear();
            m_State = null;
        }
    }
}
