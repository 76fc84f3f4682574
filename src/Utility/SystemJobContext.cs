/*
 * Bundles a simulation system with two entity command buffers, one for changes and one for
 * destruction. The constructor also makes a parallel writer from each buffer once, so jobs can
 * take either form without every caller calling AsParallelWriter again.
 */
using Unity.Entities;
using Systems;

namespace Utility {
    public class SystemJobContext<T> where T : SystemBaseSimulation {
        private readonly EntityCommandBuffer changeEcb;
        private readonly EntityCommandBuffer destroyEcb;
        private readonly EntityCommandBuffer.ParallelWriter changeEcbParallel;
        private readonly EntityCommandBuffer.ParallelWriter destroyEcbParallel;

        public T System { get; }
        public EntityCommandBuffer ChangeEcb => changeEcb;
        public EntityCommandBuffer DestroyEcb => destroyEcb;
        public EntityCommandBuffer.ParallelWriter ChangeEcbParallel => changeEcbParallel;
        public EntityCommandBuffer.ParallelWriter DestroyEcbParallel => destroyEcbParallel;

        public SystemJobContext(T system, EntityCommandBuffer changeEcb, EntityCommandBuffer destroyEcb) {
            System = system;
            this.changeEcb = changeEcb;
            this.destroyEcb = destroyEcb;
            // Each parallel writer records into the same buffer it was made from.
            changeEcbParallel = changeEcb.AsParallelWriter();
            destroyEcbParallel = destroyEcb.AsParallelWriter();
        }
    }
}
