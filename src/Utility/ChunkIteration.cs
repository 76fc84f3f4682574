using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;

namespace Utility
{
    /// <summary>
    /// Walks the entities of one batch of a chunk. Copies share the current item index, so the
    /// ChunkEntity/ChunkComponent/ChunkTag/ChunkBuffer views built from it follow Next(). The
    /// shared index is released when Next() has run past the last entity.
    /// </summary>
    public unsafe struct ChunkBatch
    {
        [NativeDisableUnsafePtrRestriction] private int* _itemIndex;

        public readonly ArchetypeChunk Batch;
        public readonly int BatchIndex;

        public ChunkBatch(ArchetypeChunk batchInChunk, int batchIndex)
        {
            Batch = batchInChunk;
            BatchIndex = batchIndex;
            _itemIndex = (int*)UnsafeUtility.Malloc(sizeof(int), UnsafeUtility.AlignOf<int>(), Allocator.Temp);
            *_itemIndex = -1;
        }

        /// <summary>
        /// Index of the current entity in the batch; -1 before the first Next().
        /// </summary>
        public int ItemIndex => *_itemIndex;

        public bool Next()
        {
            if (_itemIndex == null)
            {
                return false;
            }
            var next = *_itemIndex + 1;
            if (next < Batch.Count)
            {
                *_itemIndex = next;
                return true;
            }
            UnsafeUtility.Free(_itemIndex, Allocator.Temp);
            _itemIndex = null;
            return false;
        }
    }

    /// <summary>
    /// The current entity of a batch.
    /// </summary>
    public struct ChunkEntity
    {
        private readonly ChunkBatch _batch;
        private readonly NativeArray<Entity> _entities;

        public ChunkEntity(ChunkBatch batch, EntityTypeHandle entityTypeHandle)
        {
            _batch = batch;
            _entities = batch.Batch.GetNativeArray(entityTypeHandle);
        }

        public Entity Value => _entities[_batch.ItemIndex];

        /// <summary>
        /// Entity.Null, for the batch structs whose ChunkEntity field is itself named Entity and
        /// so hides the type there.
        /// </summary>
        public Entity Null => Entity.Null;

        public static implicit operator Entity(ChunkEntity entity) => entity.Value;
    }

    /// <summary>
    /// A component of the current entity; Has tells whether the batch's chunk carries it at all.
    /// </summary>
    public struct ChunkComponent<T> where T : struct, IComponentData
    {
        private readonly ChunkBatch _batch;
        private NativeArray<T> _values;

        public readonly bool Has;

        public ChunkComponent(ChunkBatch batch, ComponentTypeHandle<T> typeHandle)
        {
            _batch = batch;
            Has = batch.Batch.Has(typeHandle);
            _values = Has ? batch.Batch.GetNativeArray(typeHandle) : default;
        }

        public T Value
        {
            get => _values[_batch.ItemIndex];
            set => _values[_batch.ItemIndex] = value;
        }

        public T this[int index]
        {
            get => _values[index];
            set => _values[index] = value;
        }
    }

    /// <summary>
    /// Whether the batch's chunk carries the tag; usable directly as a bool.
    /// </summary>
    public readonly struct ChunkTag<T> where T : struct, IComponentData
    {
        public readonly bool Has;

        public ChunkTag(ChunkBatch batch, ComponentTypeHandle<T> typeHandle)
        {
            Has = batch.Batch.Has(typeHandle);
        }

        public static implicit operator bool(ChunkTag<T> tag) => tag.Has;
    }

    /// <summary>
    /// A dynamic buffer of the current entity; Has tells whether the batch's chunk carries it.
    /// </summary>
    public struct ChunkBuffer<T> where T : struct, IBufferElementData
    {
        private readonly ChunkBatch _batch;
        private BufferAccessor<T> _buffers;

        public readonly bool Has;

        public ChunkBuffer(ChunkBatch batch, BufferTypeHandle<T> typeHandle)
        {
            _batch = batch;
            Has = batch.Batch.Has(typeHandle);
            _buffers = Has ? batch.Batch.GetBufferAccessor(typeHandle) : default;
        }

        public DynamicBuffer<T> Buffer => _buffers[_batch.ItemIndex];
    }
}
