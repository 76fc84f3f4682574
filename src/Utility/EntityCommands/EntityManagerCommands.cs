/*
 * Implements IEntityCommands by calling an EntityManager directly, so each structural change takes
 * effect at once rather than being recorded. Methods without an Entity argument act on the entity
 * stored at construction; the others act on the one they are given, and creation methods ignore
 * the stored entity.
 */
using Unity.Entities;

namespace Utility.EntityCommands
{
    public struct EntityManagerCommands : IEntityCommands
    {
        private Entity entity;
        private EntityManager entityManager;

        /// <summary>
        /// Lets an EntityManager be passed where these commands are expected; the stored entity is
        /// then default, so only creation and the overloads that take an entity are meaningful.
        /// </summary>
        public static implicit operator EntityManagerCommands(EntityManager em)
        {
            return new EntityManagerCommands(em);
        }

        /// <summary>
        /// The optional entity becomes the target of every method without an Entity argument for
        /// this value's lifetime; nothing changes it afterwards.
        /// </summary>
        public EntityManagerCommands(EntityManager entityManager, Entity entity = default)
        {
            this.entityManager = entityManager;
            this.entity = entity;
        }

        public Entity Entity => entity;

        /// Entity CRUD

        public Entity CreateEntity()
        {
            return entityManager.CreateEntity();
        }

        public Entity CreateEntity(EntityArchetype archetype)
        {
            return entityManager.CreateEntity(archetype);
        }

        public Entity Instantiate(Entity prefab)
        {
            return entityManager.Instantiate(prefab);
        }

        /// <summary>
        /// Destroys the stored entity; the struct still holds that entity afterwards.
        /// </summary>
        public void DestroyEntity()
        {
            entityManager.DestroyEntity(entity);
        }

        /// Component

        public void AddComponent<T>() where T : unmanaged, IComponentData
        {
            entityManager.AddComponent<T>(entity);
        }

        public void AddComponent<T>(in T component) where T : unmanaged, IComponentData
        {
            entityManager.AddComponentData(entity, component);
        }

        public void SetComponent<T>(in T component) where T : unmanaged, IComponentData
        {
            entityManager.SetComponentData(entity, component);
        }

        public void RemoveComponent<T>() where T : unmanaged, IComponentData
        {
            entityManager.RemoveComponent<T>(entity);
        }

        /// Component + target entity

        public void DestroyEntity(Entity e)
        {
            entityManager.DestroyEntity(e);
        }

        public void AddComponent<T>(Entity e) where T : unmanaged, IComponentData
        {
            entityManager.AddComponent<T>(e);
        }

        public void AddComponent<T>(Entity e, in T component) where T : unmanaged, IComponentData
        {
            entityManager.AddComponentData(e, component);
        }

        public void SetComponent<T>(Entity e, in T component) where T : unmanaged, IComponentData
        {
            entityManager.SetComponentData(e, component);
        }

        public void RemoveComponent<T>(Entity e) where T : unmanaged, IComponentData
        {
            entityManager.RemoveComponent<T>(e);
        }

        /// Buffer

        public DynamicBuffer<T> AddBuffer<T>() where T : unmanaged, IBufferElementData
        {
            return entityManager.AddBuffer<T>(entity);
        }

        /// <summary>
        /// Fetches the existing buffer and empties it, returning it for refilling; unlike AddBuffer
        /// it does not create one, so the entity must already have this buffer.
        /// </summary>
        public DynamicBuffer<T> SetBuffer<T>() where T : unmanaged, IBufferElementData
        {
            var buffer = entityManager.GetBuffer<T>(entity);
            buffer.Clear();
            return buffer;
        }

        public void RemoveBuffer<T>() where T : unmanaged, IBufferElementData
        {
            // Buffers are components in Entities, so removing the element type removes the whole
            // buffer.
            entityManager.RemoveComponent<T>(entity);
        }

        /// Buffer + target entity

        public DynamicBuffer<T> AddBuffer<T>(Entity e) where T : unmanaged, IBufferElementData
        {
            return entityManager.AddBuffer<T>(e);
        }

        public DynamicBuffer<T> SetBuffer<T>(Entity e) where T : unmanaged, IBufferElementData
        {
            var buffer = entityManager.GetBuffer<T>(e);
            buffer.Clear();
            return buffer;
        }

        public void RemoveBuffer<T>(Entity e) where T : unmanaged, IBufferElementData
        {
            entityManager.RemoveComponent<T>(e);
        }

        /// <summary>
        /// Reads the buffer on every call and adds one element; the entity must already have it.
        /// </summary>
        public void AppendToBuffer<T>(Entity e, T bufferData) where T : unmanaged, IBufferElementData
        {
            entityManager.GetBuffer<T>(e).Add(bufferData);
        }

        /// <summary>
        /// The explicit interface members forward to the public overloads; the call does not
        /// recurse because an explicit implementation is reachable only through the interface.
        /// </summary>
        void IEntityCommands.AddComponent<T>(in T component)
        {
            this.AddComponent(in component);
        }

        void IEntityCommands.AddComponent<T>(Entity entity, in T component)
        {
            this.AddComponent(entity, in component);
        }

        void IEntityCommands.SetComponent<T>(in T component)
        {
            this.SetComponent(in component);
        }

        void IEntityCommands.SetComponent<T>(Entity entity, in T component)
        {
            this.SetComponent(entity, in component);
        }
    }
}
