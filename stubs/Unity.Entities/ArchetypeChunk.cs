// Stand-in for Unity.Entities.ArchetypeChunk and the type handles, BufferAccessor, ComponentDataFromEntity and BufferFromEntity: views straight into chunk memory.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Entities
{
    public struct ComponentTypeHandle<T>
    {
        internal readonly int m_TypeIndex;
        internal readonly bool m_IsReadOnly;
        internal uint m_GlobalSystemVersion;

        internal ComponentTypeHandle(bool isReadOnly, uint globalSystemVersion)
        {
            m_TypeIndex = TypeManager.GetTypeIndex<T>();
            m_IsReadOnly = isReadOnly;
            m_GlobalSystemVersion = globalSystemVersion;
        }

        public void Update(ComponentSystemBase system)
        {
            m_GlobalSystemVersion = system.GlobalSystemVersion;
        }
    }

    public struct BufferTypeHandle<T> where T : struct, IBufferElementData
    {
        internal readonly int m_TypeIndex;
        internal readonly bool m_IsReadOnly;
        internal uint m_GlobalSystemVersion;

        internal BufferTypeHandle(bool isReadOnly, uint globalSystemVersion)
        {
            m_TypeIndex = TypeManager.GetTypeIndex<T>();
            m_IsReadOnly = isReadOnly;
            m_GlobalSystemVersion = globalSystemVersion;
        }

        public void Update(ComponentSystemBase system)
        {
            m_GlobalSystemVersion = system.GlobalSystemVersion;
        }
    }

    public struct SharedComponentTypeHandle<T> where T : struct, ISharedComponentData
    {
        internal readonly int m_TypeIndex;

        internal SharedComponentTypeHandle(int typeIndex)
        {
            m_TypeIndex = typeIndex;
        }
    }

    public struct EntityTypeHandle
    {
    }

    /// <summary>A chunk of entities of one archetype (and one set of shared component values).</summary>
    public unsafe struct ArchetypeChunk : IEquatable<ArchetypeChunk>
    {
        // Zeroed scratch memory that stands behind component arrays of tag components.
        private static readonly byte* s_TagScratch = (byte*)NativeMemory.AllocZeroed(Entities.Archetype.ChunkBytes);

        internal readonly int m_ChunkId;

        internal ArchetypeChunk(Chunk chunk)
        {
            m_ChunkId = chunk.Id;
        }

        internal Chunk Chunk => Chunk.Get(m_ChunkId);

        public int Count => Chunk.Count;

        public NativeArray<Entity> GetNativeArray(EntityTypeHandle entityTypeHandle)
        {
            var chunk = Chunk;
            return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<Entity>(chunk.Entities, chunk.Count, Allocator.None);
        }

        public NativeArray<T> GetNativeArray<T>(ComponentTypeHandle<T> chunkComponentTypeHandle) where T : struct, IComponentData
        {
            var pointer = GetComponentPointer(chunkComponentTypeHandle.m_TypeIndex, !chunkComponentTypeHandle.m_IsReadOnly,
                chunkComponentTypeHandle.m_GlobalSystemVersion);
            return pointer == null
                ? default
                : NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(pointer, Chunk.Count, Allocator.None);
        }

        internal byte* GetComponentPointer(int typeIndex, bool write, uint version)
        {
            var chunk = Chunk;
            var position = chunk.Archetype.IndexOf(typeIndex);
            if (position < 0)
                return null;
            if (write)
                chunk.ChangeVersions[position] = version;
            return chunk.Archetype.Sizes[position] == 0 ? s_TagScratch : chunk.GetPointer(position);
        }

        public BufferAccessor<T> GetBufferAccessor<T>(BufferTypeHandle<T> bufferComponentTypeHandle) where T : struct, IBufferElementData
        {
            var pointer = GetComponentPointer(bufferComponentTypeHandle.m_TypeIndex, !bufferComponentTypeHandle.m_IsReadOnly,
                bufferComponentTypeHandle.m_GlobalSystemVersion);
            return new BufferAccessor<T>((BufferHeader**)pointer, pointer == null ? 0 : Chunk.Count);
        }

        /// <summary>
        /// This stub ignores the entityManager argument: it reads the value from the store that
        /// owns the chunk's archetype, while Unity looks the value up through that EntityManager.
        /// </summary>
        public T GetSharedComponentData<T>(SharedComponentTypeHandle<T> chunkSharedComponentData, EntityManager entityManager)
            where T : struct, ISharedComponentData
        {
            var chunk = Chunk;
            var archetype = chunk.Archetype;
            var position = archetype.IndexOf(chunkSharedComponentData.m_TypeIndex);
            return (T)archetype.Store.GetSharedValue(chunkSharedComponentData.m_TypeIndex,
                chunk.SharedValues[archetype.SharedSlots[position]]);
        }

        public bool Has<T>(ComponentTypeHandle<T> chunkComponentType) => Chunk.Archetype.Has(chunkComponentType.m_TypeIndex);

        public bool Has<T>(BufferTypeHandle<T> chunkBufferTypeHandle) where T : struct, IBufferElementData =>
            Chunk.Archetype.Has(chunkBufferTypeHandle.m_TypeIndex);

        public bool DidChange<T>(ComponentTypeHandle<T> chunkComponentTypeHandle, uint version) =>
            DidChange(chunkComponentTypeHandle.m_TypeIndex, version);

        public bool DidChange<T>(BufferTypeHandle<T> chunkBufferTypeHandle, uint version) where T : struct, IBufferElementData =>
            DidChange(chunkBufferTypeHandle.m_TypeIndex, version);

        private bool DidChange(int typeIndex, uint version)
        {
            var chunk = Chunk;
            var position = chunk.Archetype.IndexOf(typeIndex);
            return position >= 0 && ChangeVersionUtility.DidChange(chunk.ChangeVersions[position], version);
        }

        public bool DidOrderChange(uint version) => ChangeVersionUtility.DidChange(Chunk.OrderVersion, version);

        public bool Equals(ArchetypeChunk other) => m_ChunkId == other.m_ChunkId;

        public override bool Equals(object obj) => obj is ArchetypeChunk other && Equals(other);

        public override int GetHashCode() => m_ChunkId;

        public static bool operator ==(ArchetypeChunk lhs, ArchetypeChunk rhs) => lhs.m_ChunkId == rhs.m_ChunkId;

        public static bool operator !=(ArchetypeChunk lhs, ArchetypeChunk rhs) => lhs.m_ChunkId != rhs.m_ChunkId;
    }

    /// <summary>The dynamic buffers of one type in a chunk, one per entity.</summary>
    public unsafe struct BufferAccessor<T> where T : struct, IBufferElementData
    {
        [NativeDisableUnsafePtrRestriction] private readonly BufferHeader** m_Headers;
        private readonly int m_Length;

        internal BufferAccessor(BufferHeader** headers, int length)
        {
            m_Headers = headers;
            m_Length = length;
        }

        public int Length => m_Length;

        public DynamicBuffer<T> this[int index]
        {
            get
            {
                if ((uint)index >= (uint)m_Length)
                    throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
                return new DynamicBuffer<T>(m_Headers[index]);
            }
        }
    }

    /// <summary>Reads and writes one component type of any entity.</summary>
    public unsafe struct ComponentDataFromEntity<T> where T : struct, IComponentData
    {
        private readonly int m_StoreId;
        private readonly int m_TypeIndex;
        private readonly bool m_IsReadOnly;
        private readonly uint m_GlobalSystemVersion;

        internal ComponentDataFromEntity(EntityComponentStore store, bool isReadOnly)
        {
            m_StoreId = store.Id;
            m_TypeIndex = TypeManager.GetTypeIndex<T>();
            m_IsReadOnly = isReadOnly;
            m_GlobalSystemVersion = store.GlobalSystemVersion;
        }

        private EntityComponentStore Store => EntityComponentStore.Get(m_StoreId);

        public bool HasComponent(Entity entity) => Store.HasComponent(entity, m_TypeIndex);

        public T this[Entity entity]
        {
            get
            {
                // An entity without the component reads as default(T) in this stub; Unity's safety
                // checks throw an ArgumentException in that case.
                var pointer = Store.GetComponentPointer(entity, m_TypeIndex, false);
                return pointer == null ? default : Unsafe.Read<T>(pointer);
            }
            set
            {
                if (m_IsReadOnly)
                    throw new InvalidOperationException($"ComponentDataFromEntity<{typeof(T)}> is read-only");
                var store = Store;
                var chunk = store.GetChunk(entity, out var index);
                var archetype = chunk.Archetype;
                var position = archetype.IndexOf(m_TypeIndex);
                if (position < 0)
                    throw new ArgumentException($"{entity} does not have a component of type {typeof(T)}");
                chunk.ChangeVersions[position] = m_GlobalSystemVersion;
                var size = archetype.Sizes[position];
                if (size > 0)
                    Unsafe.Write(chunk.GetPointer(position) + index * size, value);
            }
        }
    }

    /// <summary>Reaches the dynamic buffer of one type of any entity.</summary>
    public unsafe struct BufferFromEntity<T> where T : struct, IBufferElementData
    {
        private readonly int m_StoreId;
        private readonly int m_TypeIndex;
        private readonly bool m_IsReadOnly;
        private readonly uint m_GlobalSystemVersion;

        internal BufferFromEntity(EntityComponentStore store, bool isReadOnly)
        {
            m_StoreId = store.Id;
            m_TypeIndex = TypeManager.GetTypeIndex<T>();
            m_IsReadOnly = isReadOnly;
            m_GlobalSystemVersion = store.GlobalSystemVersion;
        }

        private EntityComponentStore Store => EntityComponentStore.Get(m_StoreId);

        public bool HasComponent(Entity entity) => Store.HasComponent(entity, m_TypeIndex);

        public DynamicBuffer<T> this[Entity entity]
        {
            get
            {
                var chunk = Store.GetChunk(entity, out var index);
                var position = chunk.Archetype.IndexOf(m_TypeIndex);
                if (position < 0)
                    throw new ArgumentException($"{entity} does not have a buffer of type {typeof(T)}");
                if (!m_IsReadOnly)
                    chunk.ChangeVersions[position] = m_GlobalSystemVersion;
                return new DynamicBuffer<T>(((BufferHeader**)chunk.GetPointer(position))[index]);
            }
        }
    }
}
