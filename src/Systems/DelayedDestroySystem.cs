/*
 * Counts down DelayedDestroy timers, sinks an entity along the y axis once its move delay has run
 * out, and queues destruction when its time runs out. Entities come out of the parallel destroy
 * buffer, so removal takes effect when that buffer plays back.
 */
namespace Systems
{
    using Attributes;
    using Components;
    using Components.RawComponents;
    using Components.SingletonComponents;
    using Unity.Burst;
    using Unity.Entities;
    using Unity.Jobs;
    using Unity.Transforms;
    using UnityEngine;

    public class DelayedDestroySystem : SystemBaseSimulation
    {
        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            RequireSingletonForUpdate<GameRunningSingleton>();
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            var dt = Time.DeltaTime;

            var destroyBuffer = DestroyCommandBuffer.AsParallelWriter();

            Entities
                .ForEach((Entity e, int entityInQueryIndex,
                    ref DelayedDestroy delayedData,
                    ref Translation translation) =>
                {
                    // The check runs before the decrement. Example: with timeLeft 0.01 and dt
                    // 0.02, it reaches -0.01 this frame, and destruction is queued on the next
                    // frame.
                    if (delayedData.timeLeft <= 0)
                    {
                        destroyBuffer.DestroyEntity(entityInQueryIndex, e);
                    }

                    // Only entities with a positive starting velocity sink, and their speed grows
                    // each frame by acceleration times dt.
                    if (delayedData.undergroundMoveVelocity > 0 && delayedData.timeDelayBeforeMove <= 0)
                    {
                        delayedData.undergroundMoveVelocity += delayedData.acceleration * dt;
                        translation.Value.y -= delayedData.undergroundMoveVelocity * dt;
                    }

                    delayedData.timeLeft -= dt;
                    delayedData.timeDelayBeforeMove -= dt;
                })
                .ScheduleParallel();
        }
    }
}
