// Stand-in for the storage behind Unity.Entities: archetypes, 16 KB chunks in unmanaged memory, the entity table and shared component values.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Entities
{
    /// <summary>Per-entity header of a dynamic buffer: the element block grows on demand and moves with the entity.</summary>
    internal unsafe struct BufferHeader
    {
        public byte* Pointer;
        public int Length;
        public int Capacity;

        /// <summary>
        /// Every dynamic buffer here gets its own heap block behind a separately allocated header,
        /// with room for at least one element even when capacity is zero. Unity keeps elements up
        /// to the type's internal buffer capacity inside the chunk itself, and moves them to the
        /// heap only when that capacity is exceeded.
        /// </summary>
        public static BufferHeader* Allocate(int capacity, int elementSize)
        {
            var header = (BufferHeader*)NativeMemory.AllocZeroed((nuint)sizeof(BufferHeader));
            header->Capacity = Math.Max(1, capacity);
            header->Pointer = (byte*)NativeMemory.AllocZeroed((nuint)(header->Capacity * elementSize));
            return header;
        }

        public static BufferHeader* Clone(BufferHeader* source, int elementSize)
        {
            var header = Allocate(source->Capacity, elementSize);
            header->Length = source->Length;
            Buffer.MemoryCopy(source->Pointer, header->Pointer, (long)header->Capacity * elementSize,
                (long)source->Length * elementSize);
            return header;
        }

        public static void EnsureCapacity(BufferHeader* header, int capacity, int elementSize)
        {
            if (capacity <= header->Capacity)
                return;
            var newCapacity = Math.Max(capacity, header->Capacity * 2);
            var block = (byte*)NativeMemory.AllocZeroed((nuint)(newCapacity * elementSize));
            Buffer.MemoryCopy(header->Pointer, block, (long)newCapacity * elementSize, (long)header->Length * elementSize);
            NativeMemory.Free(header->Pointer);
            header->Pointer = block;
            header->Capacity = newCapacity;
        }

        public static void Free(BufferHeader* header)
        {
            if (header == null)
                return;
            NativeMemory.Free(header->Pointer);
            NativeMemory.Free(header);
        }
    }

    internal sealed class IntArrayComparer : IEqualityComparer<int[]>
    {
        public static readonly IntArrayComparer Instance = new IntArrayComparer();

        public bool Equals(int[] x, int[] y) => x.AsSpan().SequenceEqual(y);

        public int GetHashCode(int[] obj)
        {
            var hash = 17;
            foreach (var value in obj)
                hash = hash * 31 + value;
            return hash;
        }
    }

    internal sealed class Archetype
    {
        public const int ChunkBytes = 16 * 1024;

        public EntityComponentStore Store;
        public int Id;
        // Sorted type indices; a type's position in this array is its slot in every per-type array below.
        public int[] Types;
        public int[] Offsets;
        public int[] Sizes;
        public int[] ManagedSlots;
        public int[] SharedSlots;
        public int ManagedCount;
        public int SharedCount;
        public int ChunkCapacity;
        public readonly List<Chunk> Chunks = new List<Chunk>();
        public int EntityCount;
        public bool Disabled;
        public bool Prefab;
        public bool HasSystemState;
        public bool Cleanup;
        public bool HasBuffers;
        private int[] _lookup;

        public int IndexOf(int typeIndex) => typeIndex < _lookup.Length ? _lookup[typeIndex] : -1;

        public bool Has(int typeIndex) => IndexOf(typeIndex) >= 0;

        public TypeManager.TypeInfo Info(int position) => TypeManager.GetInfo(Types[position]);

        public Archetype(EntityComponentStore store, int id, int[] types)
        {
            Store = store;
            Id = id;
            Types = types;
            Offsets = new int[types.Length];
            Sizes = new int[types.Length];
            ManagedSlots = new int[types.Length];
            SharedSlots = new int[types.Length];
            var max = 0;
            foreach (var type in types)
                max = Math.Max(max, type);
            _lookup = new int[max + 1];
            _lookup.AsSpan().Fill(-1);
            var bytesPerEntity = sizeof(long);
            for (var i = 0; i < types.Length; i++)
            {
                _lookup[types[i]] = i;
                var info = TypeManager.GetInfo(types[i]);
                Sizes[i] = info.SizeInChunk;
                bytesPerEntity += info.SizeInChunk;
                ManagedSlots[i] = info.IsManaged ? ManagedCount++ : -1;
                SharedSlots[i] = info.Category == TypeManager.TypeCategory.SharedComponentData ? SharedCount++ : -1;
                HasSystemState |= info.IsSystemState;
                HasBuffers |= info.Category == TypeManager.TypeCategory.BufferData;
            }

            Disabled = Has(TypeManager.GetTypeIndex<Disabled>());
            Prefab = Has(TypeManager.GetTypeIndex<Prefab>());
            Cleanup = Has(TypeManager.GetTypeIndex<CleanupEntity>());
            ChunkCapacity = Math.Max(1, ChunkBytes / bytesPerEntity);
            var offset = ChunkCapacity * sizeof(long);
            for (var i = 0; i < types.Length; i++)
            {
                Offsets[i] = Sizes[i] == 0 ? -1 : offset;
                offset += Sizes[i] * ChunkCapacity;
            }
        }

        public Chunk GetChunkWithSpace(int[] sharedValues)
        {
            Chunk empty = null;
            for (var i = Chunks.Count - 1; i >= 0; i--)
            {
                var chunk = Chunks[i];
                if (chunk.Count < ChunkCapacity && (SharedCount == 0 || chunk.SharedValues.AsSpan().SequenceEqual(sharedValues)))
                    return chunk;
                if (chunk.Count == 0)
                    empty = chunk;
            }

            if (empty != null)
            {
                sharedValues.AsSpan().CopyTo(empty.SharedValues);
                return empty;
            }

            var created = new Chunk(this, sharedValues);
            Chunks.Add(created);
            return created;
        }
    }

    internal sealed unsafe class Chunk
    {
        private static Chunk[] s_Chunks = new Chunk[256];
        private static readonly object s_Lock = new object();
        private static int s_NextId = 1;

        public int Id;
        public Archetype Archetype;
        public byte* Buffer;
        public int Count;
        public object[][] Managed;
        public int[] SharedValues;
        public uint[] ChangeVersions;
        public uint OrderVersion;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Chunk Get(int id) => s_Chunks[id];

        public Chunk(Archetype archetype, int[] sharedValues)
        {
            Archetype = archetype;
            // The block is sized to exactly ChunkCapacity entities plus their components, so it is
            // often smaller than ChunkBytes. Unity allocates every chunk at the full 16 KB with
            // its header inside that space, so its capacities come out below the plain ChunkBytes
            // / bytesPerEntity division used in Archetype.
            var bytes = Archetype.ChunkCapacity * sizeof(long);
            foreach (var size in archetype.Sizes)
                bytes += size * archetype.ChunkCapacity;
            Buffer = (byte*)NativeMemory.AllocZeroed((nuint)bytes);
            Managed = new object[archetype.ManagedCount][];
            for (var i = 0; i < Managed.Length; i++)
                Managed[i] = new object[archetype.ChunkCapacity];
            SharedValues = archetype.SharedCount == 0 ? Array.Empty<int>() : (int[])sharedValues.Clone();
            ChangeVersions = new uint[archetype.Types.Length];
            lock (s_Lock)
            {
                Id = s_NextId++;
                if (Id >= s_Chunks.Length)
                    Array.Resize(ref s_Chunks, s_Chunks.Length * 2);
                s_Chunks[Id] = this;
            }
        }

        public Entity* Entities => (Entity*)Buffer;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public byte* GetPointer(int position) => Buffer + Archetype.Offsets[position];

        public void SetAllChangeVersions(uint version)
        {
            for (var i = 0; i < ChangeVersions.Length; i++)
                ChangeVersions[i] = version;
        }
    }

    internal sealed class SharedComponentValues
    {
        public readonly List<object> Values = new List<object>();
        public readonly Dictionary<object, int> Lookup = new Dictionary<object, int>();

        public SharedComponentValues(Type type)
        {
            var defaultValue = Activator.CreateInstance(type);
            Values.Add(defaultValue);
            Lookup.Add(defaultValue, 0);
        }

        public int Insert(object value)
        {
            if (Lookup.TryGetValue(value, out var index))
                return index;
            index = Values.Count;
            Values.Add(value);
            Lookup.Add(value, index);
            return index;
        }
    }
}
