/*
 * Records entity changes through an EntityCommandBuffer.ParallelWriter, so jobs on several threads
 * can record into one buffer through the IEntityCommands shape. Every call forwards to the writer
 * with the sortKey fixed at construction. At playback, commands are ordered by their sort keys,
 * which keeps recordings from different threads in a repeatable order. Overloads without an Entity
 * act on the entity captured at construction, and the others act on the entity passed in.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Utility.EntityCommands
{
    public struct CommandBufferParallelCommands : IEntityCommands
    {
        /// <summary>
        /// This key is stamped on every command from this wrapper and can't change after
        /// construction. To place commands at a different playback position, build a new wrapper
        /// with another key.
        /// </summary>
        private readonly int sortKey;

        private Entity entity;
        /// <summary>
        /// The ParallelWriter is a handle to a shared command buffer, so copies of this struct all
        /// record into the same buffer.
        /// </summary>
        private EntityCommandBuffer.ParallelWriter commandBufferParallel;

        /// <summary>
        /// Create <see cref="CommandBufferParallelCommands"/> for commands relative to an entity.
        /// </summary>
        /// <param name="commandBufferParallel">CommandBufferParallel to run entity commands.</param>
        /// <param name="sortKey">CommandBufferParallel sort key</param>
        /// <param name="entity">Entity to apply commands.</param>
        public CommandBufferParallelCommands(EntityCommandBuffer.ParallelWriter commandBufferParallel,
            int sortKey, Entity entity = default)
        {
            this.commandBufferParallel = commandBufferParallel;
            this.entity = entity;
            this.sortKey = sortKey;
        }

        /// <summary>
        /// Gets the entity for the current entity command.
        /// </summary>
        public Entity Entity => entity;

        public Entity CreateEntity()
        {
            // Returns a placeholder entity that becomes real only at playback. It can be used only
            // in later commands recorded into the same command buffer.
            return commandBufferParallel.CreateEntity(sortKey);
        }

        public Entity CreateEntity(EntityArchetype archetype)
        {
            return commandBufferParallel.CreateEntity(sortKey, archetype);
        }

        public Entity Instantiate(Entity prefab)
        {
            // The instance is a placeholder until playback, like entities from CreateEntity.
            return commandBufferParallel.Instantiate(sortKey, prefab);
        }

        public void DestroyEntity()
        {
            commandBufferParallel.DestroyEntity(sortKey, entity);
        }

        public void AddComponent<T>() where T : unmanaged, IComponentData
        {
            commandBufferParallel.AddComponent<T>(sortKey, entity);
        }

        public void AddComponent<T>(in T component) where T : unmanaged, IComponentData
        {
            commandBufferParallel.AddComponent<T>(sortKey, entity, component);
        }

        public void SetComponent<T>(in T component) where T : unmanaged, IComponentData
        {
            commandBufferParallel.SetComponent<T>(sortKey, entity, component);
        }

        public void RemoveComponent<T>() where T : unmanaged, IComponentData
        {
            commandBufferParallel.RemoveComponent<T>(sortKey, entity);
        }

        public DynamicBuffer<T> AddBuffer<T>() where T : unmanaged, IBufferElementData
        {
            // Elements written into the returned DynamicBuffer are applied to the entity when the
            // command buffer plays back.
            return commandBufferParallel.AddBuffer<T>(sortKey, entity);
        }

        public DynamicBuffer<T> SetBuffer<T>() where T : unmanaged, IBufferElementData
        {
            // At playback, the entity's existing buffer is replaced by the returned one.
            return commandBufferParallel.SetBuffer<T>(sortKey, entity);
        }

        public void RemoveBuffer<T>() where T : unmanaged, IBufferElementData
        {
            // A dynamic buffer is a component of its element type, so removing component T removes
            // the buffer.
            commandBufferParallel.RemoveComponent<T>(sortKey, entity);
        }

        /// <summary>
        /// Overloads that take an explicit entity still use this wrapper's sortKey. Their commands
        /// are therefore ordered together with those for the stored entity.
        /// </summary>
        public void DestroyEntity(Entity e)
        {
            commandBufferParallel.DestroyEntity(sortKey, e);
        }

        public void AddComponent<T>(Entity e) where T : unmanaged, IComponentData
        {
            commandBufferParallel.AddComponent<T>(sortKey, e);
        }

        public void AddComponent<T>(Entity e, in T component) where T : unmanaged, IComponentData
        {
            commandBufferParallel.AddComponent<T>(sortKey, e, component);
        }

        public void SetComponent<T>(Entity e, in T component) where T : unmanaged, IComponentData
        {
            commandBufferParallel.SetComponent<T>(sortKey, e, component);
        }

        public void RemoveComponent<T>(Entity e) where T : unmanaged, IComponentData
        {
            commandBufferParallel.RemoveComponent<T>(sortKey, e);
        }

        public DynamicBuffer<T> AddBuffer<T>(Entity e) where T : unmanaged, IBufferElementData
        {
            return commandBufferParallel.AddBuffer<T>(sortKey, e);
        }

        public DynamicBuffer<T> SetBuffer<T>(Entity e) where T : unmanaged, IBufferElementData
        {
            return commandBufferParallel.SetBuffer<T>(sortKey, e);
        }

        public void RemoveBuffer<T>(Entity e) where T : unmanaged, IBufferElementData
        {
            commandBufferParallel.RemoveComponent<T>(sortKey, e);
        }

        public void AppendToBuffer<T>(Entity e, T bufferData) where T : unmanaged, IBufferElementData
        {
            commandBufferParallel.AppendToBuffer(sortKey, e, bufferData);
        }

        /// <summary>
        /// The explicit interface members forward to the public overloads, passing the component by
        /// reference through `in`.
        /// </summary>
        void IEntityCommands.AddComponent<T>(in T component)
        {
            AddComponent<T>(in component);
        }

        void IEntityCommands.AddComponent<T>(Entity entity, in T component)
        {
            AddComponent<T>(entity, in component);
        }

        void IEntityCommands.SetComponent<T>(in T component)
        {
            SetComponent<T>(in component);
        }

        void IEntityCommands.SetComponent<T>(Entity entity, in T component)
        {
            SetComponent<T>(entity, in component);
        }
    }
}
