// Stand-in for the entity store behind Unity.Entities.EntityManager: the entity table, archetypes and every structural change.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Unity.Entities
{
    internal sealed unsafe class EntityComponentStore
    {
        private static readonly List<EntityComponentStore> s_Stores = new List<EntityComponentStore> { null };

        public static EntityComponentStore Get(int id) => s_Stores[id];

        public readonly int Id;
        public uint GlobalSystemVersion = 1;
        public readonly List<Archetype> Archetypes = new List<Archetype>();
        private readonly Dictionary<string, EntityQueryData> _queryData = new Dictionary<string, EntityQueryData>();
        public readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        private readonly Dictionary<int[], Archetype> _archetypeLookup = new Dictionary<int[], Archetype>(IntArrayComparer.Instance);
        private readonly Dictionary<int, SharedComponentValues> _shared = new Dictionary<int, SharedComponentValues>();
        private readonly Dictionary<long, Archetype> _addEdges = new Dictionary<long, Archetype>();
        private readonly Dictionary<long, Archetype> _removeEdges = new Dictionary<long, Archetype>();

        private Chunk[] _entityChunks = new Chunk[1024];
        private int[] _entityIndexInChunk = new int[1024];
        private int[] _entityVersions = new int[1024];
        private readonly Stack<int> _freeIndices = new Stack<int>();
        private int _nextIndex = 1;

        public readonly int LinkedEntityGroupType = TypeManager.GetTypeIndex<LinkedEntityGroup>();
        public readonly int PrefabType = TypeManager.GetTypeIndex<Prefab>();
        public readonly int CleanupType = TypeManager.GetTypeIndex<CleanupEntity>();

        public EntityComponentStore()
        {
            Id = s_Stores.Count;
            s_Stores.Add(this);
        }

        public void IncrementGlobalSystemVersion()
        {
            GlobalSystemVersion++;
            if (GlobalSystemVersion == 0)
                GlobalSystemVersion = 1;
        }

        // ---- archetypes -------------------------------------------------------------------------

        public Archetype GetOrCreateArchetype(ReadOnlySpan<int> types)
        {
            var sorted = types.ToArray();
            Array.Sort(sorted);
            var count = 0;
            for (var i = 0; i < sorted.Length; i++)
                if (sorted[i] != 0 && (count == 0 || sorted[count - 1] != sorted[i]))
                    sorted[count++] = sorted[i];
            if (count != sorted.Length)
                Array.Resize(ref sorted, count);
            if (_archetypeLookup.TryGetValue(sorted, out var archetype))
                return archetype;
            archetype = new Archetype(this, Archetypes.Count + 1, sorted);
            Archetypes.Add(archetype);
            _archetypeLookup.Add(sorted, archetype);
            foreach (var data in _queryData.Values)
                data.OnArchetypeAdded(archetype);
            return archetype;
        }

        public Archetype GetOrCreateArchetype(ComponentType[] types)
        {
            var indices = new int[types.Length];
            for (var i = 0; i < types.Length; i++)
                indices[i] = types[i].TypeIndex;
            return GetOrCreateArchetype(indices);
        }

        public Archetype WithType(Archetype archetype, int typeIndex)
        {
            var key = ((long)archetype.Id << 32) | (uint)typeIndex;
            if (_addEdges.TryGetValue(key, out var result))
                return result;
            var types = new int[archetype.Types.Length + 1];
            archetype.Types.CopyTo(types, 0);
            types[types.Length - 1] = typeIndex;
            result = GetOrCreateArchetype(types);
            _addEdges.Add(key, result);
            return result;
        }

        public Archetype WithoutType(Archetype archetype, int typeIndex)
        {
            var key = ((long)archetype.Id << 32) | (uint)typeIndex;
            if (_removeEdges.TryGetValue(key, out var result))
                return result;
            var types = new List<int>(archetype.Types);
            types.Remove(typeIndex);
            result = GetOrCreateArchetype(types.ToArray());
            _removeEdges.Add(key, result);
            return result;
        }

        public EntityQueryData GetQueryData(EntityQueryDesc[] descs)
        {
            var key = EntityQueryData.Key(descs);
            if (!_queryData.TryGetValue(key, out var data))
            {
                data = new EntityQueryData(this, descs);
                _queryData.Add(key, data);
            }

            return data;
        }

        // ---- shared component values ------------------------------------------------------------

        public SharedComponentValues GetSharedValues(int typeIndex)
        {
            if (!_shared.TryGetValue(typeIndex, out var values))
            {
                values = new SharedComponentValues(TypeManager.GetType(typeIndex));
                _shared.Add(typeIndex, values);
            }

            return values;
        }

        public int InsertSharedValue(int typeIndex, object value) => GetSharedValues(typeIndex).Insert(value);

        public object GetSharedValue(int typeIndex, int valueIndex) => GetSharedValues(typeIndex).Values[valueIndex];

        // ---- the entity table -------------------------------------------------------------------

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Exists(Entity entity) =>
            entity.Index > 0 && entity.Index < _nextIndex && _entityVersions[entity.Index] == entity.Version &&
            _entityChunks[entity.Index] != null;

        public void AssertExists(Entity entity)
        {
            if (!Exists(entity))
                throw new ArgumentException(
                    $"{entity} does not exist: it has already been destroyed or was never created (or is a deferred entity of a command buffer).");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Chunk GetChunk(Entity entity, out int indexInChunk)
        {
            AssertExists(entity);
            indexInChunk = _entityIndexInChunk[entity.Index];
            return _entityChunks[entity.Index];
        }

        public Archetype GetArchetype(Entity entity) => GetChunk(entity, out _).Archetype;

        private Entity AllocateEntity()
        {
            int index;
            if (_freeIndices.Count > 0)
                index = _freeIndices.Pop();
            else
            {
                index = _nextIndex++;
                if (index >= _entityChunks.Length)
                {
                    var size = _entityChunks.Length * 2;
                    Array.Resize(ref _entityChunks, size);
                    Array.Resize(ref _entityIndexInChunk, size);
                    Array.Resize(ref _entityVersions, size);
                }

                _entityVersions[index] = 1;
            }

            return new Entity { Index = index, Version = _entityVersions[index] };
        }

        // ---- chunk slots -------------------------------------------------------------------------

        private int AddToChunk(Chunk chunk, Entity entity)
        {
            var index = chunk.Count++;
            chunk.Entities[index] = entity;
            _entityChunks[entity.Index] = chunk;
            _entityIndexInChunk[entity.Index] = index;
            chunk.Archetype.EntityCount++;
            chunk.SetAllChangeVersions(GlobalSystemVersion);
            chunk.OrderVersion = GlobalSystemVersion;
            return index;
        }

        private void InitializeSlot(Chunk chunk, int index, int position)
        {
            var archetype = chunk.Archetype;
            var info = archetype.Info(position);
            if (info.IsManaged)
                chunk.Managed[archetype.ManagedSlots[position]][index] = null;
            else if (info.Category == TypeManager.TypeCategory.BufferData)
                ((BufferHeader**)chunk.GetPointer(position))[index] = BufferHeader.Allocate(info.BufferCapacity, info.ElementSize);
            else if (archetype.Sizes[position] > 0)
                new Span<byte>(chunk.GetPointer(position) + index * archetype.Sizes[position], archetype.Sizes[position]).Clear();
        }

        private static void FreeSlot(Chunk chunk, int index, int position)
        {
            var archetype = chunk.Archetype;
            var info = archetype.Info(position);
            if (info.IsManaged)
                chunk.Managed[archetype.ManagedSlots[position]][index] = null;
            else if (info.Category == TypeManager.TypeCategory.BufferData)
            {
                var headers = (BufferHeader**)chunk.GetPointer(position);
                BufferHeader.Free(headers[index]);
                headers[index] = null;
            }
        }

        private static void CopySlot(Chunk src, int srcIndex, int srcPosition, Chunk dst, int dstIndex, int dstPosition)
        {
            var srcArchetype = src.Archetype;
            var dstArchetype = dst.Archetype;
            var managedSlot = srcArchetype.ManagedSlots[srcPosition];
            if (managedSlot >= 0)
            {
                dst.Managed[dstArchetype.ManagedSlots[dstPosition]][dstIndex] = src.Managed[managedSlot][srcIndex];
                return;
            }

            var size = srcArchetype.Sizes[srcPosition];
            if (size > 0)
                Buffer.MemoryCopy(src.GetPointer(srcPosition) + srcIndex * size, dst.GetPointer(dstPosition) + dstIndex * size, size, size);
        }

        // Removes the entity in the slot by moving the chunk's last entity into it; owned data is not freed.
        // An emptied chunk stays with its archetype for reuse, so chunk pointers held during an iteration stay valid.
        private void RemoveFromChunk(Chunk chunk, int index)
        {
            var archetype = chunk.Archetype;
            var last = chunk.Count - 1;
            if (index != last)
            {
                var moved = chunk.Entities[last];
                chunk.Entities[index] = moved;
                for (var position = 0; position < archetype.Types.Length; position++)
                    CopySlot(chunk, last, position, chunk, index, position);
                _entityIndexInChunk[moved.Index] = index;
            }

            for (var slot = 0; slot < chunk.Managed.Length; slot++)
                chunk.Managed[slot][last] = null;
            chunk.Count--;
            archetype.EntityCount--;
            chunk.SetAllChangeVersions(GlobalSystemVersion);
            chunk.OrderVersion = GlobalSystemVersion;
        }

        // ---- structural changes -------------------------------------------------------------------

        public Entity CreateEntity(Archetype archetype, int[] sharedValues = null)
        {
            var entity = AllocateEntity();
            var chunk = archetype.GetChunkWithSpace(sharedValues ?? new int[archetype.SharedCount]);
            var index = AddToChunk(chunk, entity);
            for (var position = 0; position < archetype.Types.Length; position++)
                InitializeSlot(chunk, index, position);
            return entity;
        }

        /// <summary>Moves the entity to another archetype (and shared values), keeping the components both have.</summary>
        public void SetArchetype(Entity entity, Archetype archetype, int[] sharedValues = null)
        {
            var src = GetChunk(entity, out var srcIndex);
            var srcArchetype = src.Archetype;
            if (sharedValues == null)
            {
                sharedValues = new int[archetype.SharedCount];
                for (var position = 0; position < archetype.Types.Length; position++)
                {
                    var sharedSlot = archetype.SharedSlots[position];
                    if (sharedSlot < 0)
                        continue;
                    var srcPosition = srcArchetype.IndexOf(archetype.Types[position]);
                    if (srcPosition >= 0)
                        sharedValues[sharedSlot] = src.SharedValues[srcArchetype.SharedSlots[srcPosition]];
                }
            }

            if (archetype == srcArchetype && src.SharedValues.AsSpan().SequenceEqual(sharedValues))
                return;
            var dst = archetype.GetChunkWithSpace(sharedValues);
            var dstIndex = AddToChunk(dst, entity);
            for (var position = 0; position < archetype.Types.Length; position++)
            {
                var srcPosition = srcArchetype.IndexOf(archetype.Types[position]);
                if (srcPosition >= 0)
                    CopySlot(src, srcIndex, srcPosition, dst, dstIndex, position);
                else
                    InitializeSlot(dst, dstIndex, position);
            }

            for (var position = 0; position < srcArchetype.Types.Length; position++)
                if (!archetype.Has(srcArchetype.Types[position]))
                    FreeSlot(src, srcIndex, position);
            RemoveFromChunk(src, srcIndex);
        }

        public bool AddComponent(Entity entity, int typeIndex)
        {
            var archetype = GetArchetype(entity);
            if (archetype.Has(typeIndex))
                return false;
            SetArchetype(entity, WithType(archetype, typeIndex));
            return true;
        }

        public bool RemoveComponent(Entity entity, int typeIndex)
        {
            if (!Exists(entity))
                return false;
            var archetype = GetArchetype(entity);
            if (!archetype.Has(typeIndex))
                return false;
            var target = WithoutType(archetype, typeIndex);
            if (target.Cleanup && target.Types.Length == 1)
            {
                ReleaseEntity(entity);
                return true;
            }

            SetArchetype(entity, target);
            return true;
        }

        public void DestroyEntity(Entity entity)
        {
            if (!Exists(entity))
                return;
            var archetype = GetArchetype(entity);
            if (archetype.Has(LinkedEntityGroupType))
            {
                var header = GetBufferHeader(entity, LinkedEntityGroupType);
                var group = new Span<Entity>(header->Pointer, header->Length).ToArray();
                foreach (var member in group)
                    if (member != entity)
                        DestroySingle(member);
            }

            DestroySingle(entity);
        }

        private void DestroySingle(Entity entity)
        {
            if (!Exists(entity))
                return;
            var archetype = GetArchetype(entity);
            if (archetype.Cleanup)
                return;
            if (archetype.HasSystemState)
            {
                var kept = new List<int> { CleanupType };
                foreach (var type in archetype.Types)
                    if (TypeManager.GetInfo(type).IsSystemState)
                        kept.Add(type);
                SetArchetype(entity, GetOrCreateArchetype(kept.ToArray()));
                return;
            }

            ReleaseEntity(entity);
        }

        private void ReleaseEntity(Entity entity)
        {
            var chunk = GetChunk(entity, out var index);
            for (var position = 0; position < chunk.Archetype.Types.Length; position++)
                FreeSlot(chunk, index, position);
            RemoveFromChunk(chunk, index);
            _entityChunks[entity.Index] = null;
            _entityVersions[entity.Index]++;
            _freeIndices.Push(entity.Index);
            Names.Remove(entity.Index);
        }

        /// <summary>Copies an entity (without Prefab and system state components); a LinkedEntityGroup is copied as a whole, with references among its members remapped.</summary>
        public Entity Instantiate(Entity source)
        {
            var archetype = GetArchetype(source);
            if (!archetype.Has(LinkedEntityGroupType))
                return CopyEntity(source);
            var header = GetBufferHeader(source, LinkedEntityGroupType);
            var group = new Span<Entity>(header->Pointer, header->Length).ToArray();
            if (group.Length == 0 || group[0] != source)
                return CopyEntity(source);
            var clones = new Entity[group.Length];
            for (var i = 0; i < group.Length; i++)
                clones[i] = CopyEntity(group[i]);
            var map = new Dictionary<Entity, Entity>(group.Length);
            for (var i = 0; i < group.Length; i++)
                map[group[i]] = clones[i];
            foreach (var clone in clones)
                RemapEntityReferences(clone, map);
            return clones[0];
        }

        private Entity CopyEntity(Entity source)
        {
            var src = GetChunk(source, out var srcIndex);
            var srcArchetype = src.Archetype;
            var archetype = srcArchetype;
            if (archetype.Prefab)
                archetype = WithoutType(archetype, PrefabType);
            if (archetype.HasSystemState)
            {
                var kept = new List<int>();
                foreach (var type in archetype.Types)
                    if (!TypeManager.GetInfo(type).IsSystemState)
                        kept.Add(type);
                archetype = GetOrCreateArchetype(kept.ToArray());
            }

            var sharedValues = new int[archetype.SharedCount];
            for (var position = 0; position < archetype.Types.Length; position++)
                if (archetype.SharedSlots[position] >= 0)
                    sharedValues[archetype.SharedSlots[position]] =
                        src.SharedValues[srcArchetype.SharedSlots[srcArchetype.IndexOf(archetype.Types[position])]];
            var entity = AllocateEntity();
            var dst = archetype.GetChunkWithSpace(sharedValues);
            var dstIndex = AddToChunk(dst, entity);
            // The source chunk may be the destination chunk; re-read the source slot after adding.
            src = GetChunk(source, out srcIndex);
            for (var position = 0; position < archetype.Types.Length; position++)
            {
                var srcPosition = srcArchetype.IndexOf(archetype.Types[position]);
                var info = archetype.Info(position);
                if (info.Category == TypeManager.TypeCategory.BufferData)
                {
                    var srcHeader = ((BufferHeader**)src.GetPointer(srcPosition))[srcIndex];
                    ((BufferHeader**)dst.GetPointer(position))[dstIndex] = BufferHeader.Clone(srcHeader, info.ElementSize);
                }
                else
                    CopySlot(src, srcIndex, srcPosition, dst, dstIndex, position);
            }

            return entity;
        }

        private void RemapEntityReferences(Entity entity, Dictionary<Entity, Entity> map)
        {
            var chunk = GetChunk(entity, out var index);
            var archetype = chunk.Archetype;
            for (var position = 0; position < archetype.Types.Length; position++)
            {
                var info = archetype.Info(position);
                if (info.EntityOffsets.Length == 0)
                    continue;
                if (info.Category == TypeManager.TypeCategory.BufferData)
                {
                    var header = ((BufferHeader**)chunk.GetPointer(position))[index];
                    for (var i = 0; i < header->Length; i++)
                        RemapValue(header->Pointer + i * info.ElementSize, info.EntityOffsets, map);
                }
                else if (archetype.Sizes[position] > 0)
                    RemapValue(chunk.GetPointer(position) + index * archetype.Sizes[position], info.EntityOffsets, map);
            }
        }

        internal static void RemapValue(byte* value, int[] offsets, Dictionary<Entity, Entity> map)
        {
            foreach (var offset in offsets)
            {
                var reference = (Entity*)(value + offset);
                if (map.TryGetValue(*reference, out var target))
                    *reference = target;
            }
        }

        // ---- component access ----------------------------------------------------------------------

        public bool HasComponent(Entity entity, int typeIndex) =>
            Exists(entity) && _entityChunks[entity.Index].Archetype.Has(typeIndex);

        private int PositionOf(Chunk chunk, int typeIndex, Entity entity)
        {
            var position = chunk.Archetype.IndexOf(typeIndex);
            if (position < 0)
                throw new ArgumentException(
                    $"{entity} does not have a component of type {TypeManager.GetType(typeIndex)}");
            return position;
        }

        /// <summary>Address of a component in its chunk; a write bumps the chunk's change version of that type.</summary>
        public byte* GetComponentPointer(Entity entity, int typeIndex, bool write)
        {
            var chunk = GetChunk(entity, out var index);
            var position = PositionOf(chunk, typeIndex, entity);
            if (write)
                chunk.ChangeVersions[position] = GlobalSystemVersion;
            var size = chunk.Archetype.Sizes[position];
            return size == 0 ? null : chunk.GetPointer(position) + index * size;
        }

        public object GetManagedComponent(Entity entity, int typeIndex)
        {
            var chunk = GetChunk(entity, out var index);
            var position = PositionOf(chunk, typeIndex, entity);
            return chunk.Managed[chunk.Archetype.ManagedSlots[position]][index];
        }

        public void SetManagedComponent(Entity entity, int typeIndex, object value)
        {
            var chunk = GetChunk(entity, out var index);
            var position = PositionOf(chunk, typeIndex, entity);
            chunk.ChangeVersions[position] = GlobalSystemVersion;
            chunk.Managed[chunk.Archetype.ManagedSlots[position]][index] = value;
        }

        public BufferHeader* GetBufferHeader(Entity entity, int typeIndex, bool write = false)
        {
            var chunk = GetChunk(entity, out var index);
            var position = PositionOf(chunk, typeIndex, entity);
            if (write)
                chunk.ChangeVersions[position] = GlobalSystemVersion;
            return ((BufferHeader**)chunk.GetPointer(position))[index];
        }

        public object GetSharedComponent(Entity entity, int typeIndex)
        {
            var chunk = GetChunk(entity, out _);
            var position = PositionOf(chunk, typeIndex, entity);
            return GetSharedValue(typeIndex, chunk.SharedValues[chunk.Archetype.SharedSlots[position]]);
        }

        public void SetSharedComponent(Entity entity, int typeIndex, object value)
        {
            var chunk = GetChunk(entity, out _);
            var archetype = chunk.Archetype;
            var position = PositionOf(chunk, typeIndex, entity);
            var sharedValues = (int[])chunk.SharedValues.Clone();
            sharedValues[archetype.SharedSlots[position]] = InsertSharedValue(typeIndex, value);
            SetArchetype(entity, archetype, sharedValues);
        }
    }
}
