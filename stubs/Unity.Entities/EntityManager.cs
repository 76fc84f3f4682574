// Stand-in for Unity.Entities.EntityManager: creates, changes and reads entities of one world's store.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Collections;

namespace Unity.Entities
{
    /// <summary>Typed reads and writes of single components, for struct, class and shared components alike.</summary>
    internal static unsafe class ComponentAccess
    {
        public static T Get<T>(EntityComponentStore store, Entity entity)
        {
            var typeIndex = TypeManager.GetTypeIndex<T>();
            var info = TypeManager.GetInfo(typeIndex);
            if (info.IsManaged)
                return (T)store.GetManagedComponent(entity, typeIndex);
            if (info.Category == TypeManager.TypeCategory.SharedComponentData)
                return (T)store.GetSharedComponent(entity, typeIndex);
            var pointer = store.GetComponentPointer(entity, typeIndex, false);
            return pointer == null ? default : Unsafe.Read<T>(pointer);
        }

        public static void Set<T>(EntityComponentStore store, Entity entity, T value)
        {
            var typeIndex = TypeManager.GetTypeIndex<T>();
            var info = TypeManager.GetInfo(typeIndex);
            if (info.IsManaged)
                store.SetManagedComponent(entity, typeIndex, value);
            else if (info.Category == TypeManager.TypeCategory.SharedComponentData)
                store.SetSharedComponent(entity, typeIndex, value);
            else
            {
                var pointer = store.GetComponentPointer(entity, typeIndex, true);
                if (pointer != null)
                    Unsafe.Write(pointer, value);
            }
        }
    }

    public unsafe struct EntityManager : IEquatable<EntityManager>
    {
        internal World m_World;

        internal EntityManager(World world)
        {
            m_World = world;
        }

        internal EntityComponentStore Store => m_World.Store;

        public World World => m_World;

        // ---- create, destroy, instantiate --------------------------------------------------------

        public EntityArchetype CreateArchetype(params ComponentType[] types) => ToPublic(Store.GetOrCreateArchetype(types));

        internal EntityArchetype ToPublic(Archetype archetype) =>
            new EntityArchetype { ArchetypeId = archetype.Id, StoreId = Store.Id };

        public Entity CreateEntity() => Store.CreateEntity(Store.GetOrCreateArchetype(Array.Empty<int>()));

        public Entity CreateEntity(params ComponentType[] types) => Store.CreateEntity(Store.GetOrCreateArchetype(types));

        public Entity CreateEntity(EntityArchetype archetype) => Store.CreateEntity(archetype.Archetype);

        public void CreateEntity(EntityArchetype archetype, NativeArray<Entity> entities)
        {
            for (var i = 0; i < entities.Length; i++)
                entities[i] = Store.CreateEntity(archetype.Archetype);
        }

        public void DestroyEntity(Entity entity) => Store.DestroyEntity(entity);

        public void DestroyEntity(NativeArray<Entity> entities)
        {
            for (var i = 0; i < entities.Length; i++)
                Store.DestroyEntity(entities[i]);
        }

        public void DestroyEntity(EntityQuery query)
        {
            foreach (var entity in GatherEntities(query))
                Store.DestroyEntity(entity);
        }

        internal static Entity[] GatherEntities(EntityQuery query)
        {
            var result = new List<Entity>();
            if (query.Impl == null)
                return result.ToArray();
            foreach (var chunk in query.Impl.GatherChunks(true))
                for (var i = 0; i < chunk.Count; i++)
                    result.Add(chunk.Entities[i]);
            return result.ToArray();
        }

        public Entity Instantiate(Entity srcEntity) => Store.Instantiate(srcEntity);

        public void Instantiate(Entity srcEntity, NativeArray<Entity> outputEntities)
        {
            for (var i = 0; i < outputEntities.Length; i++)
                outputEntities[i] = Store.Instantiate(srcEntity);
        }

        public bool Exists(Entity entity) => m_World != null && Store.Exists(entity);

        // ---- add and remove components -----------------------------------------------------------

        public bool HasComponent<T>(Entity entity) => Store.HasComponent(entity, TypeManager.GetTypeIndex<T>());

        public bool HasComponent(Entity entity, ComponentType type) => Store.HasComponent(entity, type.TypeIndex);

        public bool AddComponent<T>(Entity entity) => Store.AddComponent(entity, TypeManager.GetTypeIndex<T>());

        public bool AddComponent(Entity entity, ComponentType componentType) => Store.AddComponent(entity, componentType.TypeIndex);

        public void AddComponent<T>(EntityQuery query) => AddComponent(query, ComponentType.ReadWrite<T>());

        public void AddComponent(EntityQuery query, ComponentType componentType)
        {
            foreach (var entity in GatherEntities(query))
                Store.AddComponent(entity, componentType.TypeIndex);
        }

        public bool AddComponentData<T>(Entity entity, T componentData) where T : IComponentData
        {
            var added = Store.AddComponent(entity, TypeManager.GetTypeIndex<T>());
            ComponentAccess.Set(Store, entity, componentData);
            return added;
        }

        public bool RemoveComponent<T>(Entity entity) => Store.RemoveComponent(entity, TypeManager.GetTypeIndex<T>());

        public bool RemoveComponent(Entity entity, ComponentType componentType) => Store.RemoveComponent(entity, componentType.TypeIndex);

        public void RemoveComponent<T>(EntityQuery query) => RemoveComponent(query, ComponentType.ReadWrite<T>());

        public void RemoveComponent(EntityQuery query, ComponentType componentType)
        {
            foreach (var entity in GatherEntities(query))
                Store.RemoveComponent(entity, componentType.TypeIndex);
        }

        // ---- component data ------------------------------------------------------------------------

        public T GetComponentData<T>(Entity entity) where T : IComponentData => ComponentAccess.Get<T>(Store, entity);

        public void SetComponentData<T>(Entity entity, T componentData) where T : IComponentData =>
            ComponentAccess.Set(Store, entity, componentData);

        public T GetComponentObject<T>(Entity entity) => (T)Store.GetManagedComponent(entity, TypeManager.GetTypeIndex<T>());

        public void AddComponentObject(Entity entity, object componentData)
        {
            var typeIndex = TypeManager.GetTypeIndex(componentData.GetType());
            Store.AddComponent(entity, typeIndex);
            Store.SetManagedComponent(entity, typeIndex, componentData);
        }

        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct, IBufferElementData
        {
            var typeIndex = TypeManager.GetTypeIndex<T>();
            Store.AddComponent(entity, typeIndex);
            return new DynamicBuffer<T>(Store.GetBufferHeader(entity, typeIndex, true));
        }

        public DynamicBuffer<T> GetBuffer<T>(Entity entity, bool isReadOnly = false) where T : struct, IBufferElementData =>
            new DynamicBuffer<T>(Store.GetBufferHeader(entity, TypeManager.GetTypeIndex<T>(), !isReadOnly));

        // ---- shared components ---------------------------------------------------------------------

        public void AddSharedComponentData<T>(Entity entity, T componentData) where T : struct, ISharedComponentData
        {
            var typeIndex = TypeManager.GetTypeIndex<T>();
            Store.AddComponent(entity, typeIndex);
            Store.SetSharedComponent(entity, typeIndex, componentData);
        }

        public T GetSharedComponentData<T>(Entity entity) where T : struct, ISharedComponentData =>
            (T)Store.GetSharedComponent(entity, TypeManager.GetTypeIndex<T>());

        public void SetSharedComponentData<T>(Entity entity, T componentData) where T : struct, ISharedComponentData =>
            Store.SetSharedComponent(entity, TypeManager.GetTypeIndex<T>(), componentData);

        public void GetAllUniqueSharedComponentData<T>(List<T> sharedComponentValues) where T : struct, ISharedComponentData
        {
            foreach (var value in Store.GetSharedValues(TypeManager.GetTypeIndex<T>()).Values)
                sharedComponentValues.Add((T)value);
        }

        // ---- queries -------------------------------------------------------------------------------

        public EntityQuery CreateEntityQuery(params ComponentType[] requiredComponents) =>
            new EntityQuery(new EntityQueryImpl(Store, new[] { EntityQueryImpl.FromTypes(requiredComponents) }));

        public EntityQuery CreateEntityQuery(params EntityQueryDesc[] queriesDesc) =>
            new EntityQuery(new EntityQueryImpl(Store, queriesDesc));

        public EntityQueryMask GetEntityQueryMask(EntityQuery query) => new EntityQueryMask { Query = query.Impl };

        // ---- misc --------------------------------------------------------------------------------

        public string GetName(Entity entity) => Store.Names.TryGetValue(entity.Index, out var name) && Store.Exists(entity) ? name : "";

        public void SetName(Entity entity, string name)
        {
            Store.AssertExists(entity);
            Store.Names[entity.Index] = name;
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, where this call completes every job that is
        /// scheduled or running in the world before it returns.
        /// </summary>
        public void CompleteAllJobs()
        {
        }

        /// <summary>
        /// Has an empty body in this stub, unlike Unity, where this call ends the world's exclusive
        /// entity transaction and gives the EntityManager back to the main thread.
        /// </summary>
        public void EndExclusiveEntityTransaction()
        {
        }

        public bool Equals(EntityManager other) => m_World == other.m_World;

        public override bool Equals(object obj) => obj is EntityManager other && Equals(other);

        public override int GetHashCode() => m_World?.GetHashCode() ?? 0;
    }
}
