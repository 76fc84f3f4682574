/*
 * Provides a base for simulation systems that gives each update a fresh pair of entity command
 * buffers, one for changes and one for destruction. The buffers come from two command buffer
 * systems looked up in the World at creation. OnCreate caches those systems and then calls the
 * OnCreateSimulation hook. OnUpdate creates the buffers, runs OnUpdateSimulation, and then
 * registers the resulting Dependency with both buffer systems, so their playback waits for any
 * jobs the subclass scheduled that write into them.
 */
using Attributes;
using Systems.ComponentSystemGroups;
using Unity.Entities;
using Utility.InterfacesStorage;

namespace Systems
{
    public abstract class SystemBaseSimulation : SystemBase,  IReloadableSystem
    {
        private ChangeCommandBufferSystem _changeEntityCommandBufferSystem;
        private DestroyCommandBufferSystem _destroyEntityCommandBufferSystem;
        
        private EntityCommandBuffer _changeEntityCommandBuffer;
        private EntityCommandBuffer _destroyEntityCommandBuffer;
        
        protected abstract void OnUpdateSimulation();

        protected EntityCommandBuffer DestroyCommandBuffer => _destroyEntityCommandBuffer;
        protected EntityCommandBuffer ChangeCommandBuffer => _changeEntityCommandBuffer;

        protected DestroyCommandBufferSystem DestroyBufferSystem => _destroyEntityCommandBufferSystem;
        protected ChangeCommandBufferSystem ChangeBufferSystem => _changeEntityCommandBufferSystem;

        [ExcludeFromDocs]
        protected override void OnUpdate()
        {
            // Buffers are recreated on every update, so a buffer kept from an earlier update must
            // not be reused; subclasses should always go through the protected properties.
            _destroyEntityCommandBuffer = _destroyEntityCommandBufferSystem.CreateCommandBuffer();
            _changeEntityCommandBuffer = _changeEntityCommandBufferSystem.CreateCommandBuffer();
            OnUpdateSimulation();

            // This runs after OnUpdateSimulation so that Dependency already includes the
            // subclass's jobs; registering earlier would let playback start before those jobs
            // finish writing.
            _destroyEntityCommandBufferSystem.AddJobHandleForProducer(Dependency);
            _changeEntityCommandBufferSystem.AddJobHandleForProducer(Dependency);
        }

        [ExcludeFromDocs]
        protected override void OnCreate()
        {
            // GetExistingSystem does not create systems, so both buffer systems must already be in
            // the World when this runs.
            _changeEntityCommandBufferSystem = World.GetExistingSystem<ChangeCommandBufferSystem>();
            _destroyEntityCommandBufferSystem = World.GetExistingSystem<DestroyCommandBufferSystem>();
            OnCreateSimulation();
        }

        protected virtual void OnCreateSimulation() { }

        protected TComponent GetSingletonComponent<TSingle, TComponent>()
            where TSingle : struct, IComponentData
            where TComponent : struct, IComponentData
        {
            // Returns default when the singleton is absent or when its entity lacks TComponent, so
            // callers cannot tell either case from a real zeroed component.
            if (!HasSingleton<TSingle>()) return default;
            
            var single = GetSingletonEntity<TSingle>();
            return !HasComponent<TComponent>(single) ? default : GetComponent<TComponent>(single);
        }

        public void ManualDestroy()
        {
            OnDestroy();
        }

        public void ManualCreate()
        {
            // Running OnCreate again looks up the buffer systems again and calls
            // OnCreateSimulation a second time.
            OnCreate();
        }
    }
}
