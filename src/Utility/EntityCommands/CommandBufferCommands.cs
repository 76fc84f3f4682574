/*
 * Records entity changes into an EntityCommandBuffer through the IEntityCommands shape, so calling
 * code can drive a single-threaded buffer or a parallel writer through the same calls. Each method
 * forwards straight to the buffer, and nothing reaches the world until that buffer is played back.
 * Overloads without an Entity argument act on the entity captured at construction. Overloads that
 * take an Entity act on the one passed in.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Utility.EntityCommands
{
    /// <summary>
    /// Holds only the buffer handle and a target entity. EntityCommandBuffer is itself a handle to
    /// shared storage, so copies of this struct record into the same buffer.
    /// </summary>
    public struct CommandBufferCommands : IEntityCommands
    {
        /// <summary>
        /// Target for the overloads without an Entity argument. When the constructor gets no entity
        /// it stays default, and those overloads then record against that default value.
        /// </summary>
        private Entity entity;
        private EntityCommandBuffer commandBuffer;

        /// <summary>
        /// Create <see cref="CommandBufferCommands"/> for commands relative to an entity.
        /// </summary>
        /// <param name="commandBuffer">Command buffer to run entity commands.</param>
        /// <param name="entity">Entity to apply commands.</param>
        public CommandBufferCommands(EntityCommandBuffer commandBuffer, Entity entity = default)
        {
            this.commandBuffer = commandBuffer;
            this.entity = entity;
        }

        /// <summary>
        /// Gets the entity for the current entity command.
        /// </summary>
        public Entity Entity => entity;

        public Entity CreateEntity()
        {
            // The buffer returns a placeholder entity that becomes real only at playback. Use it
            // only in later commands recorded on this same buffer.
            return commandBuffer.CreateEntity();
        }

        public Entity CreateEntity(EntityArchetype archetype)
        {
            return commandBuffer.CreateEntity(archetype);
        }

        public Entity Instantiate(Entity prefab)
        {
            // Like CreateEntity, the instance is a placeholder until playback, so it can't be read
            // from the EntityManager before then.
            return commandBuffer.Instantiate(prefab);
        }

        public void DestroyEntity()
        {
            commandBuffer.DestroyEntity(entity);
        }

        public void AddComponent<T>() where T : unmanaged, IComponentData
        {
            commandBuffer.AddComponent<T>(entity);
        }

        public void AddComponent<T>(in T component) where T : unmanaged, IComponentData
        {
            commandBuffer.AddComponent<T>(entity, component);
        }

        public void SetComponent<T>(in T component) where T : unmanaged, IComponentData
        {
            commandBuffer.SetComponent<T>(entity, component);
        }

        public void RemoveComponent<T>() where T : unmanaged, IComponentData
        {
            commandBuffer.RemoveComponent<T>(entity);
        }

        public DynamicBuffer<T> AddBuffer<T>() where T : unmanaged, IBufferElementData
        {
            // The returned DynamicBuffer belongs to the recorded command. Elements written into it
            // are applied to the entity when the buffer plays back.
            return commandBuffer.AddBuffer<T>(entity);
        }

        public DynamicBuffer<T> SetBuffer<T>() where T : unmanaged, IBufferElementData
        {
            // Records a replacement of the entity's existing buffer with the returned one, applied
            // at playback.
            return commandBuffer.SetBuffer<T>(entity);
        }

        public void RemoveBuffer<T>() where T : unmanaged, IBufferElementData
        {
            // A dynamic buffer is stored as a component of its element type, so removing component
            // T removes the whole buffer.
            commandBuffer.RemoveComponent<T>(entity);
        }

        /// <summary>
        /// Acts on the given entity rather than the stored one, so one wrapper can also edit
        /// entities other than its own target.
        /// </summary>
        public void DestroyEntity(Entity e)
        {
            commandBuffer.DestroyEntity(e);
        }

        public void AddComponent<T>(Entity e) where T : unmanaged, IComponentData
        {
            commandBuffer.AddComponent<T>(e);
        }

        public void AddComponent<T>(Entity e, in T component) where T : unmanaged, IComponentData
        {
            commandBuffer.AddComponent<T>(e, component);
        }

        public void SetComponent<T>(Entity e, in T component) where T : unmanaged, IComponentData
        {
            commandBuffer.SetComponent<T>(e, component);
        }

        public void RemoveComponent<T>(Entity e) where T : unmanaged, IComponentData
        {
            commandBuffer.RemoveComponent<T>(e);
        }

        public DynamicBuffer<T> AddBuffer<T>(Entity e) where T : unmanaged, IBufferElementData
        {
            return commandBuffer.AddBuffer<T>(e);
        }

        public DynamicBuffer<T> SetBuffer<T>(Entity e) where T : unmanaged, IBufferElementData
        {
            return commandBuffer.SetBuffer<T>(e);
        }

        public void RemoveBuffer<T>(Entity e) where T : unmanaged, IBufferElementData
        {
            commandBuffer.RemoveComponent<T>(e);
        }

        public void AppendToBuffer<T>(Entity e, T bufferData) where T : unmanaged, IBufferElementData
        {
            commandBuffer.AppendToBuffer(e, bufferData);
        }

        /// <summary>
        /// The explicit interface members forward to the public overloads. The `in` modifier passes
        /// the component along by reference without another copy.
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
