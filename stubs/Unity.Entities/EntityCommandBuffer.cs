// Stand-in for Unity.Entities.EntityCommandBuffer and its ParallelWriter: records structural changes and plays them back later, deferred entities included.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Collections;

namespace Unity.Entities
{
    internal sealed unsafe class EntityCommandBufferData
    {
        private static readonly List<EntityCommandBufferData> s_Buffers = new List<EntityCommandBufferData> { null };
        private static readonly Stack<int> s_FreeIds = new Stack<int>();

        public int Id;
        public readonly List<Action<EcbPlayback>> MainCommands = new List<Action<EcbPlayback>>();
        public readonly List<(int SortKey, Action<EcbPlayback> Command)> ParallelCommands = new List<(int, Action<EcbPlayback>)>();
        public readonly List<IntPtr> OwnedBuffers = new List<IntPtr>();
        public int DeferredCount;

        public static EntityCommandBufferData Get(int id)
        {
            var data = id > 0 && id < s_Buffers.Count ? s_Buffers[id] : null;
            if (data == null)
                throw new InvalidOperationException("The EntityCommandBuffer has not been created or has been disposed");
            return data;
        }

        public static bool IsAlive(int id) => id > 0 && id < s_Buffers.Count && s_Buffers[id] != null;

        public static int Create()
        {
            var data = new EntityCommandBufferData();
            lock (s_Buffers)
            {
                if (s_FreeIds.Count > 0)
                {
                    data.Id = s_FreeIds.Pop();
                    s_Buffers[data.Id] = data;
                }
                else
                {
                    data.Id = s_Buffers.Count;
                    s_Buffers.Add(data);
                }
            }

            return data.Id;
        }

        public static void Release(int id)
        {
            if (!IsAlive(id))
                return;
            var data = s_Buffers[id];
            foreach (var header in data.OwnedBuffers)
                BufferHeader.Free((BufferHeader*)header);
            lock (s_Buffers)
            {
                s_Buffers[id] = null;
                s_FreeIds.Push(id);
            }
        }

        public void Add(int? sortKey, Action<EcbPlayback> command)
        {
            if (sortKey.HasValue)
                ParallelCommands.Add((sortKey.Value, command));
            else
                MainCommands.Add(command);
        }

        public Entity NewDeferredEntity() => new Entity { Index = -(++DeferredCount), Version = 0 };

        public DynamicBuffer<T> NewOwnedBuffer<T>() where T : struct
        {
            var info = TypeManager.GetInfo(TypeManager.GetTypeIndex<T>());
            var header = BufferHeader.Allocate(info.BufferCapacity, info.ElementSize);
            OwnedBuffers.Add((IntPtr)header);
            return new DynamicBuffer<T>(header);
        }
    }

    /// <summary>Play-back state: the entity manager, and the real entities made for the deferred ones.</summary>
    internal sealed unsafe class EcbPlayback
    {
        public EntityManager EntityManager;
        public Entity[] Created;
        private Dictionary<Entity, Entity> _map;

        public Entity Resolve(Entity entity)
        {
            if (entity.Index >= 0)
                return entity;
            var index = -entity.Index - 1;
            if (index >= Created.Length || Created[index] == Entity.Null)
                throw new InvalidOperationException($"Deferred entity {entity} was used before the command that creates it");
            return Created[index];
        }

        // Entity references inside components and buffers are fixed at the end of playback, as Unity does, so they may
        // name deferred entities that later commands of the buffer create: once for each entity's component or buffer.
        public readonly Dictionary<(Entity, int), Action<EcbPlayback>> Fixups = new Dictionary<(Entity, int), Action<EcbPlayback>>();

        public void Patch<T>(Entity entity, T value) where T : struct, IComponentData
        {
            var info = TypeManager.GetInfo(TypeManager.GetTypeIndex<T>());
            var bytes = (byte*)Unsafe.AsPointer(ref value);
            if (info.IsManaged || !info.EntityOffsets.Any(offset => ((Entity*)(bytes + offset))->Index < 0))
                return;
            Fixups[(entity, info.TypeIndex)] = p =>
            {
                if (!EntityManager.Exists(entity) || !EntityManager.HasComponent<T>(entity))
                    return;
                var current = EntityManager.GetComponentData<T>(entity);
                PatchRaw((byte*)Unsafe.AsPointer(ref current), info.EntityOffsets);
                EntityManager.SetComponentData(entity, current);
            };
        }

        public void PatchRaw(byte* value, int[] offsets)
        {
            foreach (var offset in offsets)
            {
                var reference = (Entity*)(value + offset);
                if (reference->Index < 0)
                    *reference = Resolve(*reference);
            }
        }

        public void CopyBuffer<T>(DynamicBuffer<T> source, Entity entity, DynamicBuffer<T> target) where T : struct, IBufferElementData
        {
            target.CopyFrom(source);
            PatchBuffer<T>(entity);
        }

        public void PatchBuffer<T>(Entity entity) where T : struct, IBufferElementData
        {
            var info = TypeManager.GetInfo(TypeManager.GetTypeIndex<T>());
            if (info.EntityOffsets.Length == 0)
                return;
            Fixups[(entity, info.TypeIndex)] = p =>
            {
                if (!EntityManager.Exists(entity) || !EntityManager.HasComponent<T>(entity))
                    return;
                var buffer = EntityManager.GetBuffer<T>(entity);
                for (var i = 0; i < buffer.Length; i++)
                    PatchRaw((byte*)Unsafe.AsPointer(ref buffer.ElementAt(i)), info.EntityOffsets);
            };
        }
    }

    public unsafe struct EntityCommandBuffer : IDisposable
    {
        internal int m_Id;

        /// <summary>
        /// The allocator label is ignored in this stub, whereas Unity allocates the buffer's
        /// command storage from it.
        /// </summary>
        public EntityCommandBuffer(Allocator label)
        {
            m_Id = EntityCommandBufferData.Create();
        }

        internal EntityCommandBufferData Data => EntityCommandBufferData.Get(m_Id);

        public bool IsCreated => EntityCommandBufferData.IsAlive(m_Id);

        public bool IsEmpty => Data.MainCommands.Count == 0 && Data.ParallelCommands.Count == 0;

        public void Dispose()
        {
            EntityCommandBufferData.Release(m_Id);
            m_Id = 0;
        }

        public ParallelWriter AsParallelWriter() => new ParallelWriter { m_Id = m_Id };

        /// <summary>Runs the recorded commands: the parallel ones by sort key, then those recorded directly, in order (Unity
        /// gives them the sort key Int32.MaxValue).</summary>
        public void Playback(EntityManager mgr)
        {
            // Nothing marks the buffer as played back, so a second call runs every command again
            // and creates fresh entities for the deferred ones. Unity's default single-playback
            // policy throws on a second call instead.
            var data = Data;
            var playback = new EcbPlayback { EntityManager = mgr, Created = new Entity[data.DeferredCount] };
            var commands = data.ParallelCommands.OrderBy(c => c.SortKey).Select(c => c.Command).Concat(data.MainCommands).ToArray();
            foreach (var command in commands.Concat(playback.Fixups.Values))
            {
                // A failing command is logged and playback goes on with the next one, still
                // followed by the fixups. In Unity the exception leaves Playback and the remaining
                // commands are not run.
                try
                {
                    command(playback);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }
        }

        // ---- recording (shared with ParallelWriter through a nullable sort key) ------------------------

        internal static Entity CreateEntity(EntityCommandBufferData data, int? sortKey, EntityArchetype archetype)
        {
            var entity = data.NewDeferredEntity();
            var index = -entity.Index - 1;
            data.Add(sortKey, p => p.Created[index] = archetype.Valid ? p.EntityManager.CreateEntity(archetype) : p.EntityManager.CreateEntity());
            return entity;
        }

        internal static Entity Instantiate(EntityCommandBufferData data, int? sortKey, Entity prefab)
        {
            var entity = data.NewDeferredEntity();
            var index = -entity.Index - 1;
            data.Add(sortKey, p => p.Created[index] = p.EntityManager.Instantiate(p.Resolve(prefab)));
            return entity;
        }

        internal static void DestroyEntity(EntityCommandBufferData data, int? sortKey, Entity entity) =>
            data.Add(sortKey, p => p.EntityManager.DestroyEntity(p.Resolve(entity)));

        internal static void AddComponent(EntityCommandBufferData data, int? sortKey, Entity entity, ComponentType type) =>
            data.Add(sortKey, p => p.EntityManager.AddComponent(p.Resolve(entity), type));

        internal static void AddComponent<T>(EntityCommandBufferData data, int? sortKey, Entity entity, T component) where T : struct, IComponentData =>
            data.Add(sortKey, p =>
            {
                p.EntityManager.AddComponentData(p.Resolve(entity), component);
                p.Patch(p.Resolve(entity), component);
            });

        internal static void SetComponent<T>(EntityCommandBufferData data, int? sortKey, Entity entity, T component) where T : struct, IComponentData =>
            data.Add(sortKey, p =>
            {
                p.EntityManager.SetComponentData(p.Resolve(entity), component);
                p.Patch(p.Resolve(entity), component);
            });

        internal static void RemoveComponent(EntityCommandBufferData data, int? sortKey, Entity entity, ComponentType type) =>
            data.Add(sortKey, p => p.EntityManager.RemoveComponent(p.Resolve(entity), type));

        internal static DynamicBuffer<T> AddBuffer<T>(EntityCommandBufferData data, int? sortKey, Entity entity) where T : struct, IBufferElementData
        {
            var buffer = data.NewOwnedBuffer<T>();
            data.Add(sortKey, p => p.CopyBuffer(buffer, p.Resolve(entity), p.EntityManager.AddBuffer<T>(p.Resolve(entity))));
            return buffer;
        }

        internal static DynamicBuffer<T> SetBuffer<T>(EntityCommandBufferData data, int? sortKey, Entity entity) where T : struct, IBufferElementData
        {
            var buffer = data.NewOwnedBuffer<T>();
            data.Add(sortKey, p => p.CopyBuffer(buffer, p.Resolve(entity), p.EntityManager.GetBuffer<T>(p.Resolve(entity))));
            return buffer;
        }

        internal static void AppendToBuffer<T>(EntityCommandBufferData data, int? sortKey, Entity entity, T element) where T : struct, IBufferElementData =>
            data.Add(sortKey, p =>
            {
                p.EntityManager.GetBuffer<T>(p.Resolve(entity)).Add(element);
                p.PatchBuffer<T>(p.Resolve(entity));
            });

        // ---- the recording API --------------------------------------------------------------------

        public Entity CreateEntity() => CreateEntity(Data, null, default);

        public Entity CreateEntity(EntityArchetype archetype) => CreateEntity(Data, null, archetype);

        public Entity Instantiate(Entity e) => Instantiate(Data, null, e);

        public void DestroyEntity(Entity e) => DestroyEntity(Data, null, e);

        public void DestroyEntity(NativeArray<Entity> entities)
        {
            foreach (var entity in entities.ToArray())
                DestroyEntity(Data, null, entity);
        }

        public void DestroyEntitiesForEntityQuery(EntityQuery entityQuery)
        {
            foreach (var entity in EntityManager.GatherEntities(entityQuery))
                DestroyEntity(Data, null, entity);
        }

        public void AddComponent<T>(Entity e, T component) where T : struct, IComponentData => AddComponent(Data, null, e, component);

        public void AddComponent<T>(Entity e) => AddComponent(Data, null, e, ComponentType.ReadWrite<T>());

        public void AddComponent(Entity e, ComponentType componentType) => AddComponent(Data, null, e, componentType);

        public void AddComponent<T>(NativeArray<Entity> entities)
        {
            foreach (var entity in entities.ToArray())
                AddComponent(Data, null, entity, ComponentType.ReadWrite<T>());
        }

        public void SetComponent<T>(Entity e, T component) where T : struct, IComponentData => SetComponent(Data, null, e, component);

        public void RemoveComponent<T>(Entity e) => RemoveComponent(Data, null, e, ComponentType.ReadWrite<T>());

        public void RemoveComponent(Entity e, ComponentType componentType) => RemoveComponent(Data, null, e, componentType);

        public void RemoveComponent<T>(NativeArray<Entity> entities)
        {
            foreach (var entity in entities.ToArray())
                RemoveComponent(Data, null, entity, ComponentType.ReadWrite<T>());
        }

        public void RemoveComponentForEntityQuery<T>(EntityQuery entityQuery)
        {
            foreach (var entity in EntityManager.GatherEntities(entityQuery))
                RemoveComponent(Data, null, entity, ComponentType.ReadWrite<T>());
        }

        public DynamicBuffer<T> AddBuffer<T>(Entity e) where T : struct, IBufferElementData => AddBuffer<T>(Data, null, e);

        public DynamicBuffer<T> SetBuffer<T>(Entity e) where T : struct, IBufferElementData => SetBuffer<T>(Data, null, e);

        public void AppendToBuffer<T>(Entity e, T element) where T : struct, IBufferElementData => AppendToBuffer(Data, null, e, element);

        public void SetSharedComponent<T>(Entity e, T component) where T : struct, ISharedComponentData =>
            Data.Add(null, p => p.EntityManager.SetSharedComponentData(p.Resolve(e), component));

        /// <summary>Records from many jobs; each command carries a sort key that orders playback.</summary>
        public struct ParallelWriter
        {
            internal int m_Id;

            private EntityCommandBufferData Data => EntityCommandBufferData.Get(m_Id);

            public Entity CreateEntity(int sortKey) => EntityCommandBuffer.CreateEntity(Data, sortKey, default);

            public Entity CreateEntity(int sortKey, EntityArchetype archetype) => EntityCommandBuffer.CreateEntity(Data, sortKey, archetype);

            public Entity Instantiate(int sortKey, Entity e) => EntityCommandBuffer.Instantiate(Data, sortKey, e);

            public void DestroyEntity(int sortKey, Entity e) => EntityCommandBuffer.DestroyEntity(Data, sortKey, e);

            public void AddComponent<T>(int sortKey, Entity e, T component) where T : struct, IComponentData =>
                EntityCommandBuffer.AddComponent(Data, sortKey, e, component);

            public void AddComponent<T>(int sortKey, Entity e) => EntityCommandBuffer.AddComponent(Data, sortKey, e, ComponentType.ReadWrite<T>());

            public void AddComponent(int sortKey, Entity e, ComponentType componentType) =>
                EntityCommandBuffer.AddComponent(Data, sortKey, e, componentType);

            public void SetComponent<T>(int sortKey, Entity e, T component) where T : struct, IComponentData =>
                EntityCommandBuffer.SetComponent(Data, sortKey, e, component);

            public void RemoveComponent<T>(int sortKey, Entity e) =>
                EntityCommandBuffer.RemoveComponent(Data, sortKey, e, ComponentType.ReadWrite<T>());

            public void RemoveComponent(int sortKey, Entity e, ComponentType componentType) =>
                EntityCommandBuffer.RemoveComponent(Data, sortKey, e, componentType);

            public DynamicBuffer<T> AddBuffer<T>(int sortKey, Entity e) where T : struct, IBufferElementData =>
                EntityCommandBuffer.AddBuffer<T>(Data, sortKey, e);

            public DynamicBuffer<T> SetBuffer<T>(int sortKey, Entity e) where T : struct, IBufferElementData =>
                EntityCommandBuffer.SetBuffer<T>(Data, sortKey, e);

            public void AppendToBuffer<T>(int sortKey, Entity e, T element) where T : struct, IBufferElementData =>
                EntityCommandBuffer.AppendToBuffer(Data, sortKey, e, element);
        }
    }
}
