using Unity.Entities;

namespace Utility.EntityCommands
{
    /// <summary>
    /// Entity commands that run either at once on the EntityManager or recorded into a command
    /// buffer, serial or parallel, so helpers can be written once for all three.
    /// </summary>
    public interface IEntityCommands
    {
        public Entity CreateEntity();
        public Entity CreateEntity(EntityArchetype archetype);
        public Entity Instantiate(Entity prefab);
        public void AddComponent<T>(Entity e) where T : unmanaged, IComponentData;
        public void AddComponent<T>(in T component) where T : unmanaged, IComponentData;
        public void AddComponent<T>(Entity entity, in T component) where T : unmanaged, IComponentData;
        public void SetComponent<T>(in T component) where T : unmanaged, IComponentData;
        public void SetComponent<T>(Entity entity, in T component) where T : unmanaged, IComponentData;
    }
}
